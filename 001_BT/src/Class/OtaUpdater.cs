using System.Collections.Generic;
using BT.View;
using Device = Xamarin.Forms.Device;

namespace BT.Class
{
    /// <summary>
    /// The firmware upgrade of a sensor: the picked file and the handshake that enables the bootloader, then the file's
    /// records one by one, each sent when the bootloader answered 77 to the one before, and again when not answered in time.
    /// </summary>
    public class OtaUpdater
    {
        public FilePickerService filePicker { get; set; }

        public byte[] handshakeData { get; set; }

        private List<byte[]> sentData; // the handshake or record sent and waiting for its 77

        /// <summary>
        /// The loop's write step: queues the handshake, or again what was not answered within TimeOutSeconds.
        /// </summary>
        public void Send(ThreadSafeQueueCache<byte[]> queue, BootLoaderPage page)
        {
            lock (this)
            {
                if (handshakeData != null)
                {
                    sentData = new List<byte[]> { handshakeData };
                    handshakeData = null;
                }
                else if (sentData != null && filePicker.IsTimeOut())
                {
                    filePicker.ResendTimes++;
                    string msg = string.Format("Timeout, resend times:{0}.", filePicker.ResendTimes);
                    Device.BeginInvokeOnMainThread(() => page?.SetFirmwareUpgradeProgress(msg));
                }
                else
                {
                    return;
                }
                filePicker.ResetWaitTime();
                sentData.ForEach(queue.Enqueue);
            }
        }

        /// <summary>
        /// A bootloader answer: 77 takes the handshake or the last record, and queues the next record.
        /// </summary>
        public void Receive(byte[] answer, ThreadSafeQueueCache<byte[]> queue, BootLoaderPage page)
        {
            lock (this)
            {
                if (sentData == null || answer.Length != 1 || answer[0] != 0x77)
                    return;
                bool first = filePicker.IsFirst;
                int percent = filePicker.CurrentIndex;
                sentData = filePicker.IsNextData ? filePicker.GetNextData : null;
                if (sentData != null)
                {
                    filePicker.ResetWaitTime();
                    sentData.ForEach(queue.Enqueue);
                }
                bool completed = sentData == null;
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (first)
                        page?.UpdateBootloaderEnablement("Bootloader Enabled");
                    page?.UpdateFirmwareUpgradeProgress(percent);
                    if (completed)
                        page?.UpdateStepViewStatus(5);
                });
            }
        }
    }
}

using System.Collections.ObjectModel;
using System.Linq;
using BT.Class;

namespace BT.ViewModels
{
    /// <summary>
    /// The calibration table as the grid shows it.
    /// </summary>
    public class InputCalibrationDataViewModel
    {
        public ObservableCollection<InputCalibrationData> InputCalibrationDatas { get; } = new ObservableCollection<InputCalibrationData>();

        public int Count => InputCalibrationDatas.Count;

        public void Add(InputCalibrationData data)
        {
            InputCalibrationDatas.Add(data);
        }

        /// <summary>
        /// Removes the point and numbers the rest again from 1.
        /// </summary>
        public void Remove(InputCalibrationData data)
        {
            InputCalibrationDatas.Remove(data);
            for (int i = 0; i < InputCalibrationDatas.Count; i++)
            {
                InputCalibrationDatas[i].Index = i + 1;
            }
        }

        public void Clear()
        {
            InputCalibrationDatas.Clear();
        }
    }

    /// <summary>
    /// The calibration table as the chart shows it.
    /// </summary>
    public class CalibrationViewModel
    {
        public ObservableCollection<Calibration> CalibrationData { get; } = new ObservableCollection<Calibration>();

        public void Add(Calibration calibration)
        {
            CalibrationData.Add(calibration);
        }

        /// <summary>
        /// Removes the point with the same level and volume.
        /// </summary>
        public void Remove(Calibration calibration)
        {
            var point = CalibrationData.FirstOrDefault(c => c.Level == calibration.Level && c.Volume == calibration.Volume);
            if (point != null)
            {
                CalibrationData.Remove(point);
            }
        }

        public void Clear()
        {
            CalibrationData.Clear();
        }
    }
}

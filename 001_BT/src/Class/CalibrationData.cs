using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BT.Class
{
    /// <summary>
    /// One point of the sensor's calibration table: data (0-5000), level (mm) and volume (L).
    /// </summary>
    public class InputCalibrationData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private int _index;
        public int Index
        {
            get => _index;
            set => SetField(ref _index, value);
        }

        private float _volume;
        public float Volume
        {
            get => _volume;
            set => SetField(ref _volume, value);
        }

        private int _level;
        public int Level
        {
            get => _level;
            set => SetField(ref _level, value);
        }

        private int _fixVolume;
        public int FixVolume
        {
            get => _fixVolume;
            set => SetField(ref _fixVolume, value);
        }

        private void SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (!Equals(field, value))
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// A point of the calibration chart.
    /// </summary>
    public class Calibration
    {
        public int Level { get; set; }

        public float Volume { get; set; }
    }

    /// <summary>
    /// One row of the data log.
    /// </summary>
    public class DataLogging
    {
        public string Frequency { get; set; }

        public double Temperature { get; set; }

        public double Volume { get; set; }

        public DateTime UpdateTime { get; set; }

        public string DisplayTime => UpdateTime.ToString("HH:mm:ss");
    }

    public class PercentageCalculator
    {
        /// <summary>
        /// The fuel percentage of a frequency between empty (0 %) and full (100 %), clamped; empty == full gives 0.
        /// </summary>
        public double CalculatePercentage(double frequency, double empty, double full)
        {
            if (empty == full)
                return 0;
            double percentage = (frequency - empty) / (full - empty) * 100;
            return Math.Max(0, Math.Min(100, percentage));
        }
    }
}

/*
 * Holds the log rows in an ObservableCollection, so a bound view follows each appended row and
 * each clear; no single row can be removed.
 */
using System.Collections.ObjectModel;
using BT.Class;

namespace BT.ViewModels
{
    /// <summary>
    /// The rows of the Log tab.
    /// </summary>
    public class DataLoggingViewModel
    {
        public ObservableCollection<DataLogging> DataLoggings { get; } = new ObservableCollection<DataLogging>();

        public void Add(DataLogging dataLogging)
        {
            DataLoggings.Add(dataLogging);
        }

        public void Clear()
        {
            DataLoggings.Clear();
        }
    }
}

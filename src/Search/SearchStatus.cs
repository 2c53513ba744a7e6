/*
 * Holds an engine's state, raising PropertyChanged whenever Value is set, plus the arguments an
 * engine's progress events carry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Velnefen.Search
{
    /// <summary>
    /// The state of an engine; a change of Value raises PropertyChanged.
    /// </summary>
    public class SearchStatus : INotifyPropertyChanged
    {
        private SearchStats _value;

        public event PropertyChangedEventHandler PropertyChanged;

        public SearchStats Value
        {
            get { return _value; }
            set
            {
                // The field is assigned before the event fires, so handlers read the new value.
                // The event is raised on every set, even when the value has not changed.
                _value = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("Value"));
            }
        }
    }

    public class SearchEventArgs : EventArgs
    {
        public double Progress { get; set; }
        public Record Product { get; set; }
        public int Count { get; set; }
        public string ErrMsg { get; set; } = string.Empty;
        public List<Record> DataSet { get; set; }
    }
}

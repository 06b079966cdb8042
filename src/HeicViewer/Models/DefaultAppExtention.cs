/*
 * One file extension in the settings list. A change of IsChecked, as the check box makes it, is
 * handed on to checkedChange; SetCheckedInBatch only stores and notifies, for changes that the
 * caller applies itself.
 */
using System;
using System.ComponentModel;

namespace HeicViewer.Models
{
    public class DefaultAppExtention : INotifyPropertyChanged
    {
        private bool _isChecked;

        /// <summary>
        /// Called after IsChecked has changed, with IsChecked already holding the new value.
        /// </summary>
        public Action<DefaultAppExtention> checkedChange;

        public event PropertyChangedEventHandler PropertyChanged;

        public string ExtName { get; set; }

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                bool changed = _isChecked != value;
                SetCheckedInBatch(value);
                if (changed)
                {
                    checkedChange?.Invoke(this);
                }
            }
        }

        public void SetCheckedInBatch(bool isChecked)
        {
            _isChecked = isChecked;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
        }
    }
}

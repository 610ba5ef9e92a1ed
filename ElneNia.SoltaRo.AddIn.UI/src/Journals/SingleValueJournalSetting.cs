/*
 * Holds one journal setting whose formula resolves to a single worksheet value, with
 * property-change notifications for binding. Assigning SettingFormula clears the cached value,
 * marks the setting dirty and notifies. Reading SettingValue then resolves the formula against
 * CurrentWorksheet through GeneralUtilities, keeps the first value and records whether the
 * reference hit an Excel error.
 */
using Microsoft.Office.Interop.Excel;
using ElneNia.SoltaRo.AddIn.UI.Internal;
using System.ComponentModel;

namespace ElneNia.SoltaRo.AddIn.UI.Journals
{
    public class SingleValueJournalSetting : INotifyPropertyChanged
    {
        /// <summary>
        /// Null means the value is not resolved yet, so a null lookup result is looked up again on
        /// each read.
        /// </summary>
        private string _settingValue;
        private string _settingFormula;
        private bool _settingReferencesExcelError;
        public Worksheet CurrentWorksheet { get; set; }
        public bool IsSettingDirty { get; set; } = false;

        public string SettingKey { get; set; }

        public string SettingFormula 
        {
            get
            {
                return _settingFormula;
            }
            set 
            {
                _settingFormula = value;
                _settingValue = null;
                // Set even when the new formula equals the old one, and nothing in this class
                // clears it again.
                IsSettingDirty = true;
                RaisePropertyChanged("SettingFormula");
                RaisePropertyChanged("SettingValue");
            }
        }
        public string SettingLabel { get; set; }

        public string SettingValue 
        {
            get 
            {
                if (_settingValue == null)
                {
                    bool addressError;
                    _settingValue = GeneralUtilities.GetAddressRefersToFirstValue(CurrentWorksheet, SettingFormula, out addressError);
                    // A read of SettingValue can itself raise a SettingReferencesExcelError
                    // notification.
                    SettingReferencesExcelError = addressError;
                }
                return _settingValue;
            }
        }
        public bool SettingReferencesExcelError 
        {
            get
            {
                return _settingReferencesExcelError;
            }
            set
            {
                _settingReferencesExcelError = value;
                RaisePropertyChanged("SettingReferencesExcelError");
            }
        }
        public string SettingDescription { get; set; }

        public int SettingIndex { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged(string propertyName)
        {
            // raise the PropertyChanged event, passing the property name
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}

/*
 * Holds one journal setting whose formula refers to worksheet cells, with property-change
 * notifications for binding. Assigning SettingFormula drops the cached values and marks the
 * setting dirty. The next read of SettingValues resolves the formula against CurrentWorksheet
 * through GeneralUtilities, caches the list and records whether the reference hit an Excel error.
 * SettingValue is a comma-joined view of that same list, so CurrentWorksheet must be set before
 * either is read.
 */
using Microsoft.Office.Interop.Excel;
using ElneNia.SoltaRo.AddIn.UI.Internal;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace ElneNia.SoltaRo.AddIn.UI.Journals
{
    public class MultiValueJournalSetting : INotifyPropertyChanged
    {
        /// <summary>
        /// Cache of the resolved values. Null means they are not computed yet, so a null lookup
        /// result is looked up again on every read.
        /// </summary>
        private List<string> _settingValues;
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
                // The notifications for SettingValues and SettingValue make bound views read again
                // and resolve the new formula.
                _settingValues = null;
                IsSettingDirty = true;
                RaisePropertyChanged("SettingFormula");
                RaisePropertyChanged("SettingValues");
                RaisePropertyChanged("SettingValue");
            }
        }
        public string SettingLabel { get; set; }

        public List<string> SettingValues
        {
            get
            {
                if (_settingValues == null)
                {
                    bool addressError;
                    _settingValues = GeneralUtilities.GetAddressRefersToValues(CurrentWorksheet, SettingFormula, out addressError);
                    // Reading the values can therefore raise a SettingReferencesExcelError change
                    // notification.
                    SettingReferencesExcelError = addressError;
                }
                return _settingValues;
            }
        }

        public string SettingValue
        {
            get
            {
                // Reads SettingValues first so the cache is filled. For example, the values "A"
                // and "B" give "A,B", and a null list gives an empty string.
                return SettingValues != null ? String.Join(",", _settingValues) : "";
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

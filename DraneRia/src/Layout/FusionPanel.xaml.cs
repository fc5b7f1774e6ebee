/*
 * View model for a tile's fusion overlay: a chosen lookup table, a blend weight and a maximum
 * pixel value. Property setters call Update(false), which sends all three values to the owning
 * TileControl and then raises notifications for every dependent property. Init loads values with
 * Update(true), which only notifies, so nothing is written back to the tile. Visible is computed
 * from the toolbar's fusion flag and the current selection, and clearing the selection hides the
 * panel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using DraneRia.Images;

namespace DraneRia.Layout
{
    public class FusionPanelModel : INotifyPropertyChanged
    {
        private TileControl _control;
        public FusionPanelModel(TileControl control)
        {
            _control = control;
        }

        public Boolean Visible {
            get { return AppManager.Instance.ToolbarViewModel.ShowFusionPanel && _current != null; }
        }

        private void Update(bool notifyOnly)
        {
            if (!notifyOnly)
            {
                // A null selection is sent to the tile as FusionLut.None.
                _control.UpdateFusion((FusionLut)(_current != null ? (int)_current.Kind : (int)FusionLut.None), _weight, _maxPixel);
            }
            // Every dependent property is announced together because Visible, WeightCT and
            // WeightPET are computed from the fields and have no setters of their own.
            OnPropertyChanged("Current");
            OnPropertyChanged("Weight");
            OnPropertyChanged("WeightCT");
            OnPropertyChanged("WeightPET");
            OnPropertyChanged("Visible");
            OnPropertyChanged("MaxPixel");
        }

        private byte _weight;
        public byte Weight
        {
            get { return _weight; }
            set
            {
                if (_weight != value)
                {
                    _weight = value;
                    Update(false);
                }
            }
        }
        private short _maxPixel;
        public short MaxPixel
        {
            get { return _maxPixel; }
            set
            {
                if (_maxPixel !=value)
                {
                    _maxPixel = value;
                    Update(false);
                }
            }
        }

        /// <summary>
        /// The two shares split 100 percent between the images: a Weight of 30 shows CT 70% and PET
        /// 30%.
        /// </summary>
        public string WeightCT { get { return  (100 - _weight).ToString() + "%"; } }
        public string WeightPET { get { return _weight.ToString() + "%"; } }

        public FusionItem[] FusionList { get { return FusionItem.List; } }

        private FusionItem _current;
        public FusionItem Current
        {
            get { return _current; }
            set
            {
                if (_current != value)
                {
                    _current = value;
                    Update(false);
                }
            }
        }

        /// <summary>
        /// When the toolbar flag is off, only the selection is cleared and Visible is announced;
        /// the weight and maximum pixel keep their old values.
        /// </summary>
        public void Init(FusionLut kind, byte weight, short maxPixelPercent)
        {
            if (!AppManager.Instance.ToolbarViewModel.ShowFusionPanel)
            {
                if (_current != null)
                {
                    _current = null;
                    OnPropertyChanged("Visible");
                }
                return;
            }
            _weight = weight;
            _maxPixel = maxPixelPercent;

            // A zero kind means no table, and a kind missing from FusionList also ends up as null
            // through FirstOrDefault.
            _current = kind != 0 ? FusionList.FirstOrDefault(t => t.Kind == kind) : null;
            Update(true);
        }
        public void Reset()
        {
            if (_current != null)
            {
                _current = null;
                OnPropertyChanged("Visible");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}

/*
 * Holds a display intensity window from MinValue to MaxValue, defaulting to 0.0 and 1.0, and
 * raises PropertyChanged only when a setter receives a different value. Equality and hashing use
 * both bounds, so two instances with the same window compare equal. ApplyOnImage always throws
 * NotSupportedException.
 */
using System;
using System.ComponentModel;
using System.Windows.Media.Imaging;

using Rendario.Applications.Common.Pyramid;

namespace Rendario.Applications.Common
{
    public class PreprocessParameters : IPreprocessParameters, INotifyPropertyChanged
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public PreprocessParameters()
        {
            minValue = 0.0;
            maxValue = 1.0;
        }

        /// <summary>
        /// The intensities below this values are not displayed.
        /// </summary>
        public double MinValue
        {
            get { return minValue; }
            set
            {
                if (minValue != value)
                {
                    minValue = value;
                    OnPropertyChanged("MinValue");
                }
            }
        }

        /// <summary>
        /// The intensiteis above this values are also not displayed.
        /// </summary>
        public double MaxValue
        {
            get { return maxValue; }
            set
            {
                if (maxValue != value)
                {
                    maxValue = value;
                    OnPropertyChanged("MaxValue");
                }
            }
        }

        public void ApplyOnImage(WriteableBitmap image)
        {
            throw new NotSupportedException(
                "PreprocessParameters.ApplyOnImage() is deprecated!");
        }

        public override bool Equals(object obj)
        {
            // Distinct instances are compared by their values.
            if (!object.ReferenceEquals(this, obj))
            {
                PreprocessParameters pp = obj as PreprocessParameters;
                if (pp == null)
                {
                    return false;
                }
                else
                {
                    // Double.Equals treats NaN as equal to NaN, unlike ==, so two windows holding
                    // NaN bounds still compare equal.
                    return
                        minValue.Equals(pp.minValue) &&
                        maxValue.Equals(pp.maxValue);
                }
            }

            // Reached only when obj is this same instance.
            return true;
        }

        public override int GetHashCode()
        {
            // Equal bounds give equal hashes, as Equals requires, and a window whose MinValue
            // equals its MaxValue hashes to 0.
            return minValue.GetHashCode() ^ maxValue.GetHashCode();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // Copying the handler to a local first means a listener removed on another thread
            // between the null check and the call cannot cause a NullReferenceException.
            PropertyChangedEventHandler ph = PropertyChanged;
            if (ph != null)
            {
                ph(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private double minValue;
        private double maxValue;
    }
}

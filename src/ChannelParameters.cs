/*
 * Holds the display settings of one image channel as observable properties, each raising
 * PropertyChanged only when its value really changes, so bound views refresh once per edit.
 * CopyFrom, ReadFromXml and outside callers all go through the same setters, so copying or loading
 * fires one notification per setting that differs. WriteToXml and ReadFromXml form a pair: every
 * scalar becomes an attribute in invariant-culture XmlConvert form, and each colour map becomes a
 * child element, so a file written under one locale reads back under another. Equals compares
 * every setting, including the colour map sequence in order.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using System.Xml;

namespace Rendario.Applications.Common
{
    /// <summary>
    /// Display settings of one channel: tint, intensity window, gamma, opacity, blend flags and
    /// colour maps. A channel starts hidden, white, with the full 0.0 to 1.0 window.
    /// </summary>
    public class ChannelParameters : IChannelPreprocessParameters, INotifyPropertyChanged
    {
        /// <summary>
        /// Every setter below follows one pattern: compare with the stored field, store, then
        /// notify under the property's own name, so assigning the current value again is silent.
        /// </summary>
        public Color Color
        {
            get { return color; }
            set
            {
                if (color != value)
                {
                    color = value;
                    OnPropertyChanged("Color");
                }
            }
        }

        /// <summary>
        /// PixelMin and PixelMax form the intensity window, and nothing here keeps PixelMin below
        /// PixelMax, so callers read back exactly what was set.
        /// </summary>
        public double PixelMin
        {
            get { return pixelMin; }
            set
            {
                if (pixelMin != value)
                {
                    pixelMin = value;
                    OnPropertyChanged("PixelMin");
                }
            }
        }

        public double PixelMax
        {
            get { return pixelMax; }
            set
            {
                if (pixelMax != value)
                {
                    pixelMax = value;
                    OnPropertyChanged("PixelMax");
                }
            }
        }

        public double Gamma
        {
            get { return gamma; }
            set
            {
                if (gamma != value)
                {
                    gamma = value;
                    OnPropertyChanged("Gamma");
                }
            }
        }

        public double Opacity
        {
            get { return opacity; }
            set
            {
                if (opacity != value)
                {
                    opacity = value;
                    OnPropertyChanged("Opacity");
                }
            }
        }

        public bool IsVisible
        {
            get { return isVisible; }
            set
            {
                if (isVisible != value)
                {
                    isVisible = value;
                    OnPropertyChanged("IsVisible");
                }
            }
        }

        public bool IsInverted
        {
            get { return isInverted; }
            set
            {
                if (isInverted != value)
                {
                    isInverted = value;
                    OnPropertyChanged("IsInverted");
                }
            }
        }

        public bool ZeroIsTransparent
        {
            get { return zeroIsTransparent; }
            set
            {
                if (zeroIsTransparent != value)
                {
                    zeroIsTransparent = value;
                    OnPropertyChanged("ZeroIsTransparent");
                }
            }
        }

        public bool IsAdditive
        {
            get { return isAdditive; }
            set
            {
                if (isAdditive != value)
                {
                    isAdditive = value;
                    OnPropertyChanged("IsAdditive");
                }
            }
        }

        /// <summary>
        /// Returns the live backing list, not a copy, so edits through it change this object
        /// directly, and being a plain List they raise no PropertyChanged.
        /// </summary>
        public IList<ColorMap> ColorMaps
        {
            get { return colorMaps; }
        }

        public void CopyFrom(ChannelParameters other)
        {
            // Goes through the setters, so only settings that differ from the current ones raise
            // PropertyChanged.
            Color = other.Color;
            PixelMin = other.PixelMin;
            PixelMax = other.PixelMax;
            Gamma = other.Gamma;
            Opacity = other.Opacity;
            IsVisible = other.IsVisible;
            IsInverted = other.IsInverted;
            ZeroIsTransparent = other.ZeroIsTransparent;
            IsAdditive = other.IsAdditive;
            colorMaps.Clear();
            colorMaps.AddRange(other.ColorMaps);
        }

        /// <summary>
        /// Stores every setting as an attribute of the given Channel element, and each colour map
        /// as a ColorMap child element.
        /// </summary>
        public void WriteToXml(XmlDocument doc, XmlElement element)
        {
            // Color.ToString gives a string form that ColorConverter in ReadFromXml parses back.
            element.SetAttribute("Color", color.ToString());
            // XmlConvert writes doubles in invariant form (0.5, never 0,5) with enough digits to
            // round-trip, so reading gives back the same value.
            element.SetAttribute("PixelMin", XmlConvert.ToString(pixelMin));
            element.SetAttribute("PixelMax", XmlConvert.ToString(pixelMax));
            element.SetAttribute("Gamma", XmlConvert.ToString(gamma));
            element.SetAttribute("Opacity", XmlConvert.ToString(opacity));
            // Booleans are written as true or false.
            element.SetAttribute("IsVisible", XmlConvert.ToString(isVisible));
            element.SetAttribute("IsInverted", XmlConvert.ToString(isInverted));
            element.SetAttribute("ZeroIsTransparent", XmlConvert.ToString(zeroIsTransparent));
            element.SetAttribute("IsAdditive", XmlConvert.ToString(isAdditive));

            // Maps are appended in list order and ReadFromXml reads them in document order, so the
            // sequence survives a round trip.
            foreach (ColorMap map in colorMaps)
            {
                XmlElement mapElement = doc.CreateElement("ColorMap");
                mapElement.SetAttribute("Color", map.Color.ToString());
                mapElement.SetAttribute("UserMinPixelIntensity", XmlConvert.ToString(map.UserMinPixelIntensity));
                mapElement.SetAttribute("UserMaxPixelIntensity", XmlConvert.ToString(map.UserMaxPixelIntensity));
                mapElement.SetAttribute("IsSolid", XmlConvert.ToString(map.IsSolid));
                element.AppendChild(mapElement);
            }
        }

        /// <summary>
        /// Reads what WriteToXml stored; a missing or malformed attribute throws.
        /// </summary>
        public void ReadFromXml(XmlDocument doc, XmlElement element)
        {
            // Each setter runs as soon as its attribute parses, so if a later attribute is missing
            // or malformed, the earlier settings are already applied and notified, and the colour
            // maps are still the old ones.
            Color = (Color)ColorConverter.ConvertFromString(element.GetAttribute("Color"));
            PixelMin = XmlConvert.ToDouble(element.GetAttribute("PixelMin"));
            PixelMax = XmlConvert.ToDouble(element.GetAttribute("PixelMax"));
            Gamma = XmlConvert.ToDouble(element.GetAttribute("Gamma"));
            Opacity = XmlConvert.ToDouble(element.GetAttribute("Opacity"));
            IsVisible = XmlConvert.ToBoolean(element.GetAttribute("IsVisible"));
            IsInverted = XmlConvert.ToBoolean(element.GetAttribute("IsInverted"));
            ZeroIsTransparent = XmlConvert.ToBoolean(element.GetAttribute("ZeroIsTransparent"));
            IsAdditive = XmlConvert.ToBoolean(element.GetAttribute("IsAdditive"));

            // The list is cleared only after every scalar attribute has parsed; a malformed
            // ColorMap child throws midway and leaves the maps read before it in the list.
            colorMaps.Clear();
            // SelectNodes with a bare name matches only direct ColorMap children of this element,
            // not deeper ones.
            foreach (XmlElement mapElement in element.SelectNodes("ColorMap"))
            {
                colorMaps.Add(new ColorMap
                {
                    Color = (Color)ColorConverter.ConvertFromString(mapElement.GetAttribute("Color")),
                    UserMinPixelIntensity = XmlConvert.ToDouble(mapElement.GetAttribute("UserMinPixelIntensity")),
                    UserMaxPixelIntensity = XmlConvert.ToDouble(mapElement.GetAttribute("UserMaxPixelIntensity")),
                    IsSolid = XmlConvert.ToBoolean(mapElement.GetAttribute("IsSolid"))
                });
            }
        }

        public override bool Equals(object obj)
        {
            // The same reference short-circuits the field comparison.
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }

            // as yields null both for a null argument and for an object of another type, so both
            // cases return false.
            ChannelParameters cp = obj as ChannelParameters;
            if (cp == null)
            {
                return false;
            }

            // Doubles go through Equals rather than ==, so NaN equals NaN here; the colour maps
            // must match element by element in the same order, so the same maps in swapped order
            // make two channels unequal.
            return
                color == cp.color &&
                pixelMin.Equals(cp.pixelMin) &&
                pixelMax.Equals(cp.pixelMax) &&
                gamma.Equals(cp.gamma) &&
                opacity.Equals(cp.opacity) &&
                isVisible == cp.isVisible &&
                isInverted == cp.isInverted &&
                zeroIsTransparent == cp.zeroIsTransparent &&
                isAdditive == cp.isAdditive &&
                colorMaps.SequenceEqual(cp.colorMaps);
        }

        public override int GetHashCode()
        {
            // Hashes only the colour and the four doubles; channels equal by Equals always agree
            // on these and so always hash alike, while channels differing only in flags or maps
            // share a hash.
            return color.GetHashCode() ^ pixelMin.GetHashCode() ^ pixelMax.GetHashCode() ^ gamma.GetHashCode() ^ opacity.GetHashCode();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // Copies the delegate first, so a handler removed on another thread between the null
            // check and the call cannot leave a null to invoke.
            PropertyChangedEventHandler ph = PropertyChanged;
            if (ph != null)
            {
                ph(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private Color color = Colors.White;
        private double pixelMin = 0.0;
        private double pixelMax = 1.0;
        private double gamma = 1.0;
        private double opacity = 1.0;
        /// <summary>
        /// All four flags start false, so a new channel is hidden, with inversion, zero
        /// transparency and additive blending all off.
        /// </summary>
        private bool isVisible;
        private bool isInverted;
        private bool zeroIsTransparent;
        private bool isAdditive;
        /// <summary>
        /// readonly keeps one list instance for the object's life; CopyFrom and ReadFromXml refill
        /// it in place instead of replacing it.
        /// </summary>
        private readonly List<ColorMap> colorMaps = new List<ColorMap>();
    }
}

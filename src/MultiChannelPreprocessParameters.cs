/*
 * Holds an ordered, fixed-length set of per-channel parameters for a multi-channel render, saves
 * it as XML and raises change events for it. The constructor creates one ChannelParameters per
 * channel and subscribes to each one. Any channel change is therefore raised again from this
 * object, with the channel index in the property name. ReadFromFile and WriteToFile exchange the
 * set with a file of a fixed name inside a given directory, switching the thread to the invariant
 * culture while they run. Equality compares the channels in order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Media.Imaging;
using System.Xml;
using Rendario.Applications.Common.Pyramid;

namespace Rendario.Applications.Common
{
    public class MultiChannelPreprocessParameters : IMultiChannelPreprocessParameters, IPreprocessParameters, INotifyPropertyChanged
    {
        private const string DefaultFilename = "MultiChannelParams.xml";

        readonly List<IChannelPreprocessParameters> channels;

        #region Constructors

        /// <summary>
        /// A count of 0 gives an empty set, and a negative count makes the List constructor throw
        /// ArgumentOutOfRangeException. The first channel is made visible here; the others keep
        /// ChannelParameters' own default.
        /// </summary>
        public MultiChannelPreprocessParameters(int count)
        {
            channels = new List<IChannelPreprocessParameters>(count);

            for (int i = 0; i < count; ++i)
            {
                ChannelParameters channelParam = new ChannelParameters();
                channelParam.PropertyChanged += this.channel_PropertyChanged;

                channels.Add(channelParam);
            }

            if (count > 0)
            {
                // Enable the first channel
                ((ChannelParameters) this.channels[0]).IsVisible = true;
            }
        }

        #endregion

        #region Properties

        public IList<IChannelPreprocessParameters> Channels
        {
            // Each call returns a new read-only wrapper. Callers cannot add or remove channels,
            // but they can still change the channel objects through a cast, as RenderMineralBatch
            // and ReadFromFile do.
            get { return channels.AsReadOnly(); }
        }

        #endregion

        #region helper methods

        /// <summary>
        /// Invoked when one of the contained channel's property changes.  Forwards that notification.
        /// </summary>
        private void channel_PropertyChanged(object s, PropertyChangedEventArgs e)
        {
            // Finds the sender by reference; for example, a Gamma change on the third channel is
            // raised as "ChannelParameters[2].Gamma". A sender not in the list gets an index equal
            // to Count.
            int i = 0;
            for (; i < channels.Count; ++i)
            {
                if (object.ReferenceEquals(channels[i], s)) break;
            }

            OnPropertyChanged(string.Format("ChannelParameters[{0}].{1}", i, e.PropertyName));
        }

        /// <summary>
        /// Reads the parameters for the object from a file on disk at the location provided.
        /// It is expected that the location will generally be obtained from the system to persist
        /// these values between instances and restarts but further extension is possible.
        /// </summary>
        public static MultiChannelPreprocessParameters ReadFromFile(string fileSystemLocation)
        {
            MultiChannelPreprocessParameters mcp = null;
            string file = Path.Combine(fileSystemLocation, DefaultFilename);
            if (File.Exists(file))
            {
                CultureInfo culture = Thread.CurrentThread.CurrentCulture;
                // The culture is switched before parsing and restored in finally, so int.Parse and
                // the channel reads use invariant formats whatever the user's settings.
                Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                try
                {
                    XmlDocument doc = new XmlDocument();
                    // With no resolver the document does not fetch external DTDs or entities while
                    // loading.
                    doc.XmlResolver = null;
                    doc.Load(file);
                    XmlElement rootElement = doc.SelectSingleNode("MultiChannelParameters") as XmlElement;

                    int count = int.Parse(rootElement.GetAttribute("Count"));
                    mcp = new MultiChannelPreprocessParameters(count);

                    // Channel elements are matched by their Index attribute, not by their order.
                    // Channels with no element keep the constructor defaults, and a duplicated
                    // index is read twice into the same channel.
                    XmlNodeList nodes = rootElement.SelectNodes("Channel");
                    foreach (XmlNode node in nodes)
                    {
                        XmlElement element = node as XmlElement;
                        int index = int.Parse(element.GetAttribute("Index"));
                        ChannelParameters cp = (ChannelParameters) mcp.Channels[index];
                        cp.ReadFromXml(doc, element);
                    }
                }
                catch (Exception ex)
                {
                    // Any parse failure is reported as InvalidDataException with the original as
                    // inner exception. This includes a missing root element, a missing attribute
                    // or an index outside Count.
                    throw new InvalidDataException("Invalid definition file.", ex);
                }
                finally
                {
                    Thread.CurrentThread.CurrentCulture = culture;
                }
            }
            else
            {
                // A missing file is reported as an argument error, distinct from the
                // InvalidDataException for a malformed file.
                throw new ArgumentException("Definition file does not exist: " + file);
            }
            return mcp;
        }

        [SuppressMessage("Microsoft.Usage", "CA2202:Do not dispose objects multiple times", Justification = "Filestream only disposed on exceptions that it wasnt opened.")]
        public void WriteToFile(string fileSystemLocation)
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // The invariant culture makes the written numbers match what ReadFromFile parses.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlElement rootElement = doc.CreateElement("MultiChannelParameters");
                rootElement.SetAttribute("Count", this.Channels.Count.ToString());

                for (int i = 0; i < this.Channels.Count; ++i)
                {
                    XmlElement element = doc.CreateElement("Channel");
                    element.SetAttribute("Index", i.ToString());

                    ChannelParameters cp = (ChannelParameters)this.Channels[i];
                    cp.WriteToXml(doc, element);
                    rootElement.AppendChild(element);
                }
                doc.AppendChild(rootElement);
                // Creates the directory if it is missing; Save then replaces any existing file of
                // the same name.
                Directory.CreateDirectory(fileSystemLocation);
                doc.Save(Path.Combine(fileSystemLocation, DefaultFilename));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// This is a deprecated method that is used to only render a single channel grayscale preview only.
        /// It does not take into account alpha channels, color, multi-channel representations, etc.
        /// </summary>
        /// <param name="image">The image to recieve the effect.</param>
        public void ApplyOnImage(WriteableBitmap image)
        {
            // Always throws.
            throw new NotSupportedException("MultiChannelPreprocessParameters.ApplyOnImage() is deprecated!");
        }

        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate first means a handler removed on another thread between the
            // check and the call cannot lead to calling null.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

        /// <summary>
        /// Two sets are equal when they have the same count and each channel equals the one at the
        /// same index in the other set.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (object.ReferenceEquals(this, obj))
            {
                return true;
            }
            
            MultiChannelPreprocessParameters b = obj as MultiChannelPreprocessParameters;
            if (null == b)
            {
                return false;
            }

            if (this.channels.Count != b.channels.Count)
            {
                return false;
            }

            for (int i = 0; i < this.channels.Count; ++i)
            {
                if (!this.channels[i].Equals(b.channels[i])) return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            // Uses only the first channel, so equal sets get equal codes as long as the channels'
            // Equals and GetHashCode agree; an empty set hashes to 0.
            if (this.channels.Count == 0)
            {
                return 0;
            }
            else
            {
                return this.channels[0].GetHashCode();
            }
        }
    }
}

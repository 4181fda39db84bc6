using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Serialization.Advanced;
using System.Xml.Schema;


namespace Altevan.ImageObjects
{
    /// <summary>
    /// Pass-through head of a grabber chain: every query is forwarded to Input, and every
    /// forwarding member except PropertyTab throws when Input is null.
    /// </summary>
    public class GrabberConnection : IGrabber
    {

        /// <summary>
        /// Next device in the chain; null means no device is attached and access is refused.
        /// </summary>
        private IGrabber m_input;

        public GrabberConnection()
        {
        }

        #region Public methods

        /// <summary>
        /// Setting this replaces the link without opening or closing either device.
        /// </summary>
        public virtual IGrabber Input
        {
            get
            {
                return m_input;
            }
            set
            {
                m_input = value;
            }
        }

        /// <summary>
        /// Grab the next image
        /// </summary>
        /// <param name="im">Target image</param>
        public virtual void Read(Image im)
        {
            if (m_input == null)
                throw new Exception("Access to grabber currently disallowed");
            m_input.Read(im);
        }

        public virtual void Preview(Image im, Graphics graphics, double rangeMinimum, double rangeMaximum, Color[] colourMap)
        {
            if (m_input == null)
                throw new Exception("Access to grabber currently disallowed");
            m_input.Preview(im, graphics, rangeMinimum, rangeMaximum, colourMap);
        }

        [System.Runtime.CompilerServices.IndexerName("Size")]
        public virtual uint this[Axes axis]
        {
            get
            {
                if (m_input == null)
                    throw new Exception("Access to grabber currently disallowed");
                return m_input[axis];
            }
        }

        public virtual PixelTypes PixelType
        {
            get
            {
                if (m_input == null)
                    throw new Exception("Access to grabber currently disallowed");
                return m_input.PixelType;
            }
        }

        /// <summary>
        /// Starts the recording of the sequence
        /// </summary>
        public virtual void Open()
        {
            if (m_input == null)
                throw new Exception("Access to grabber currently disallowed");
            m_input.Open();
        }

        /// <summary>
        /// Stops the recording of the sequence
        /// </summary>
        public virtual void Close()
        {
            if (m_input == null)
                throw new Exception("Access to grabber currently disallowed");
            m_input.Close();
        }

        #region Properties

        /// <summary>
        /// Minimum range value of the grabber's sensor
        /// </summary>
        public virtual double RangeMinimum
        {
            get
            {
                if (m_input == null)
                    throw new Exception("Access to grabber currently disallowed");
                return m_input.RangeMinimum;
            }
        }

        /// <summary>
        /// Maximum range value of the grabber's sensor
        /// </summary>
        public virtual double RangeMaximum
        {
            get
            {
                if (m_input == null)
                    throw new Exception("Access to grabber currently disallowed");
                return m_input.RangeMaximum;
            }
        }

        /// <summary>
        /// The sensor image size and pixel type
        /// </summary>
        public virtual GrabberInfoBase Info
        {
            get
            {
                if (m_input == null)
                    throw new Exception("Access to grabber currently disallowed");
                return m_input.Info;
            }
        }

        /// <summary>
        /// A tab for the RunSpec tab control that lets you configure the grabber
        /// </summary>
        public virtual TabPage PropertyTab
        {
            get
            {
                // This link has no settings of its own, so no tab is offered.
                return null;
            }
        }
        #endregion
        /// <summary>
        /// Find a hardware class within the grabber chain
        /// </summary>
        public virtual object FindType(Type typeRequested)
        {
            if (m_input == null)
                throw new Exception("Access to grabber currently disallowed");
            return m_input.FindType(typeRequested);
        }

        #endregion

        #region Grabber-specific code

        /// <summary>
        /// Open a dialogue box to allow the user to configure the grabber
        /// </summary>
        public void ConfigureGrabber()
        {
            // The dialog receives this connection so it can rebuild the chain through Input.
            using (GrabberDialog grabberDialog = new GrabberDialog(this))
                grabberDialog.ShowDialog();
        }

        #endregion

        #region Internal support

        /// <summary>
        /// Throw an exception if the grabber cannot be accessed.
        /// </summary>
        protected void CheckAccessToGrabber()
        {
            if (m_input == null)
				throw new Exception("Access to grabber currently disallowed");
        }

        /// <summary>
        /// Whether the grabber can be accessed.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        protected bool AllowAccessToGrabber()
        {
            return m_input != null;
        }

        #endregion

		/// <summary>
		/// Writes one element per device, named by its full type name, starting after this link and
		/// following each device's Input until null, so the chain is stored in order.
		/// </summary>
		public virtual void WriteXml(XmlWriter writer)
		{
			IGrabber grabber = m_input;
			while (null != grabber)
			{
				writer.WriteStartElement(grabber.GetType().FullName);
				grabber.WriteXml(writer);
				writer.WriteEndElement();
				grabber = grabber.Input;
			}
		}

		public virtual void ReadXml(XmlReader reader)
		{
			// Reads only when positioned on a GrabberConnection element; anything else is left
			// unread.
			if("GrabberConnection" == reader.Name)
			{
				// Steps inside the wrapper so the device elements can be read as a sequence; an
				// empty wrapper, saved with no device, has no content or end tag to read.
				bool empty = reader.IsEmptyElement;
				reader.Read();
				if(!empty)
				{
					ReadXmlContent(reader);
					reader.ReadEndElement();
				}
			}
		}

		/// <summary>
		/// Rebuilds the chain from consecutive device elements, appending each new device to the
		/// Input of the previous one.
		/// </summary>
		public void ReadXmlContent(XmlReader reader)
		{
			// Close any current grabber
			if(null != m_input)
			{
				// The old chain is closed before being dropped so its device is not left running.
				m_input.Close();
				m_input = null;
			}
			// Starts at this link so the first device read becomes m_input.
			IGrabber l_grabber, grabber = this;
			while(reader.IsStartElement())
			{
				string type = reader.Name;
				reader.Read();
				// The element name must be a type in this assembly; a name that does not resolve
				// gives a null type, and CreateInstance then throws.
				l_grabber = (IGrabber)Activator.CreateInstance(Assembly.GetExecutingAssembly().GetType(type));
				l_grabber.ReadXml(reader);
				grabber.Input = l_grabber;
				grabber = l_grabber;
				// Each device reads its own content and the end tag is consumed here, so a device
				// must stop at its closing element.
				reader.ReadEndElement();
			}
		}
	
		public virtual XmlSchema GetSchema()
		{
			return null;
		}
    }
}

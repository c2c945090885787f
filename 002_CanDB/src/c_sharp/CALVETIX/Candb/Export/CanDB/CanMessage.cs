/*
 * Holds one CAN message with its id, frame type, DLC, sample rate, comment, XML attributes and
 * signals, and maps them to XML elements. Setting Name derives a conform AdaptedName and a
 * ShortName cut to 32 characters, which the writer may later replace with a unique one. AddSignal
 * packs signals into at most 64 bits and places start bits when no DLC is set. SampleRate keeps
 * the GenMsg attributes in step.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace CALVETIX.Export.CanDB
{
	public class CanMessage
	{
		public enum FrameTypeType
		{
			[XmlEnum(Name = "CAN Standard")]
			Standard,
			[XmlEnum(Name = "CAN Extended")]
			Extended
		}

		/// <summary>
		/// The top bit of the id marks an extended frame; CanID and the constructors set IsExtended
		/// when it is present.
		/// </summary>
		public const uint extendedIdBit = 0x80000000;

		private string name;
		private uint   canID = 0;
		private bool isExtended = false;
		private byte   bitsUsed = 0;
		private byte dlc = 0;

		private double sampleRate = 0;

		/// <summary>
		/// Set only by the five-argument constructor; when true, AddSignal skips bit accounting and
		/// start-bit placement.
		/// </summary>
		private readonly bool byteSharing = false;
		private readonly List<CanDBSignal> signals;

		[XmlElement("Attribute")]
		public List<CanDbAttribute> Attributes = new List<CanDbAttribute>();

		public CanMessage()
		{
			bitsUsed = 0;
			signals = new List<CanDBSignal>(8);
		}

		public CanMessage(uint canId, string name)
			: this()
		{
			canID = canId;
			isExtended = (canId & extendedIdBit) != 0;
			Name = name;
		}

		public CanMessage(uint canId, string name, byte dlc) : this(canId, name)
		{
			this.dlc = dlc;
		}

		public CanMessage(uint canId, string name, byte dlc, double sampleRate)
			: this(canId, name, dlc)
		{
			this.sampleRate = sampleRate;
			UpdateAttributes();
		}

		public CanMessage(uint canId, string name, byte dlc, double sampleRate, bool byteSharing)
			: this(canId, name, dlc)
		{
			this.sampleRate = sampleRate;
			this.byteSharing = byteSharing;
			UpdateAttributes();
		}

		public string Name
		{
			get { return name; }
			set
			{
				// ShortName is AdaptedName cut to 32 characters; the full AdaptedName stays
				// available for the long-symbol attributes.
				name = value;
				AdaptedName = CanDbOutputHelpers.GetConformIdentifier(name);
				ShortName = AdaptedName.Length > 32 ? AdaptedName.Remove(32) : AdaptedName;
			}
		}

		[XmlIgnore]
		public string AdaptedName { get; private set; }

		[XmlIgnore]
		public string ShortName { get; set; }

		[XmlIgnore]
		public bool NameModified
		{
			get { return !ShortName.Equals(Name); }
		}

		[XmlIgnore]
		public bool IsExtended
		{
			get { return isExtended; }
			// While the id carries the top bit, false is ignored and the message stays extended.
			set { isExtended = value || (canID & extendedIdBit) != 0; }
		}

		/// <summary>
		/// With byte sharing every signal is accepted and the highest rate is kept. Otherwise a
		/// signal fits only while the total bit length stays at most 64, and each positive signal
		/// rate replaces the message rate. On rejection it returns false and nothing changes.
		/// </summary>
		public bool AddSignal(CanDBSignal signal)
		{
			var retVal = false;

			if (byteSharing)
			{
				signal.CanID = canID;
				signals.Add(signal);
				if (signal.SamplingRate > 0)
				{
					SampleRate = Math.Max(sampleRate, signal.SamplingRate);
				}
				retVal = true;
			}
			else if (bitsUsed + CanDbOutputHelpers.GetBitLength(signal.DataFormat.DataType) < 65)
			{
				if (dlc == 0)
				{
					// Signals are laid out back to back, with Motorola start bits shifted by 7:
					// after 16 used bits, a Motorola signal starts at 23.
					signal.DataFormat.StartBit = bitsUsed;

					if (signal.ByteOrder == ByteOrder.MOTOROLA)
					{
						signal.DataFormat.StartBit += 7;
					}
				}

				signal.CanID = canID;
				signals.Add(signal);

				if (signal.SamplingRate > 0)
				{
					SampleRate = signal.SamplingRate;
				}

				bitsUsed += CanDbOutputHelpers.GetBitLength(signal.DataFormat.DataType);
				retVal = true;
			}
			return retVal;
		}

		[XmlIgnore]
		public double SampleRate
		{
			get { return sampleRate; }
			set
			{
				sampleRate = value;
				UpdateAttributes();
			}
		}

		private void UpdateAttributes()
		{
			// Without a rate the message gets no cycle time, as in the CANdb file.
			if (SampleRate <= 0)
			{
				Attributes.RemoveAll((t) => t.Name.StartsWith("GenMsg"));
				return;
			}

			// Each GenMsg attribute is updated in place or added, so repeated rate changes never
			// duplicate it. Convert.ToUInt32 rounds, so rate 7 gives 143 and 142857.
			int i = Attributes.FindIndex((t) => t.Name == "GenMsgSendType");
			if (i >= 0)
			{
				Attributes[i].StringValue = "cyclic";
			}
			else
			{
				Attributes.Add(new CanDbAttribute("GenMsgSendType", "cyclic"));
			}

			i = Attributes.FindIndex((t) => t.Name == "GenMsgCycleTime");
			if (i >= 0)
			{
				Attributes[i].Value = Convert.ToUInt32(1000.0 / SampleRate);
			}
			else
			{
				Attributes.Add(new CanDbAttribute("GenMsgCycleTime",
					Convert.ToUInt32(1000.0 / SampleRate)));
			}

			i = Attributes.FindIndex((t) => t.Name == "GenMsgCycleTimeus");
			if (i >= 0)
			{
				Attributes[i].Value = Convert.ToUInt32(1000000.0 / SampleRate);
			}
			else
			{
				Attributes.Add(new CanDbAttribute("GenMsgCycleTimeus",
					Convert.ToUInt32(1000000.0 / SampleRate)));
			}
		}

		[XmlElement("DLC")]
		public byte Dlc
		{
			get
			{
				// Without a fixed DLC the length is the used bits rounded up to whole bytes, so 20
				// bits give 3.
				if (dlc == 0)
					return (byte)Math.Ceiling(bitsUsed / 8.0);
				return dlc;
			}
			set { dlc = value; }
		}

		[XmlElement("ID")]
		public uint CanID
		{
			get { return canID; }
			set
			{
				canID = value;
				if ((canID & extendedIdBit) != 0)
				{
					isExtended = true;
				}
			}
		}

		[XmlElement("Frametype")]
		public FrameTypeType FrameType
		{
			get { return IsExtended ? FrameTypeType.Extended : FrameTypeType.Standard; }
			// Goes through IsExtended, so Standard cannot clear an id that carries the top bit.
			set { IsExtended = (value == FrameTypeType.Extended); }
		}

		[XmlElement("Comment")]
		public string Comment { get; set; }


		public override string ToString()
		{
			return name;
		}

		[XmlElement("Signal")]
		public List<CanDBSignal> Signals
		{
			get { return signals; }
		}
	}
}

/*
 * Reads and edits ISO base media (MP4) style boxes held as byte arrays. Each Atom owns one buffer
 * that starts with a 4-byte big-endian size and a 4-byte name. A static table of AtomLabel entries
 * gives the fixed size of each known box and the offset and width of fields inside it. An Atom is
 * built either from an AtomId, which allocates a zero-filled box of the table's size, or from raw
 * bytes, whose name is mapped back to an id. GetSubAtom and SetSubAtom find a child by scanning
 * the parent's bytes for its four-character name; GetContent decodes fields and SetContent encodes
 * them. When a child is added or rewritten, extend writes it into the parent's buffer, grows the
 * size header if needed and repeats the step on each ancestor through Super.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;

namespace MediaMetadata
{
    /// <summary>
    /// One entry of the layout table. For a box it gives the parent, the full size in bytes
    /// including the 8-byte header, and the child field ids. For a field it gives the byte offset
    /// inside the parent box and the width. Offset stays 0 for entries that are not fields.
    /// </summary>
    internal class AtomLabel
    {
        public AtomId ParentId;
        public AtomId Id;
        public UInt32 Size;
        public Int64 Offset;
        /// <summary>
        /// Field ids that GetContent and SetContent walk for this box; null means GetContent
        /// returns right after its first switch.
        /// </summary>
        public List<AtomId> ChildenId = null;

        public override string ToString()
        {
            return "{ "+Id+", "+Offset+", "+Size+" }";
        } 
    }

    public sealed class Atom
    {
        /// <summary>
        /// Every AtomId value, used by init to map a name read from raw bytes back to an id by
        /// comparing it with the enum name; Find yields default(AtomId) when no name matches.
        /// </summary>
        static List<AtomId> IdList =  ((AtomId[])Enum.GetValues(typeof(AtomId))).ToList<AtomId>();
        /// <summary>
        /// Epoch for the 32-bit mvhd timestamps: getDateTime adds the stored seconds to it and
        /// SetContent subtracts it.
        /// </summary>
        public static DateTime DateTime_1904 = new DateTime(1904, 01, 01, 00, 00, 00, DateTimeKind.Utc);
        public static DateTime DateTime_1601 = new DateTime(1601, 01, 01, 00, 00, 00, DateTimeKind.Utc);

        /// <summary>
        /// The whole box, header included: bytes 0-3 hold the big-endian size read by Size, and
        /// bytes 4-7 hold the name. The header size can differ from the array length, e.g. after
        /// SetBox; contentLength uses the smaller of the two.
        /// </summary>
        byte[] m_theBox;
        /// <summary>
        /// Worked example for app_: 60 bytes = an 8-byte header + a 28-byte name at offset 8 + an
        /// 8-byte version at 36 + a 16-byte GUID at 44, so each field starts where the previous one
        /// ends. mvhd field offsets count from the box start, so tcre at 12 follows the header and
        /// 4 bytes of version and flags.
        /// </summary>
        static readonly AtomLabel[] atomLabel = {
        new AtomLabel{Id = AtomId.none, ParentId=AtomId.none, Size=8},
        new AtomLabel{Id = AtomId.ftyp, ParentId=AtomId.none, Size=8},
        new AtomLabel{Id = AtomId.uuid, ParentId=AtomId.none, Size=24},
        new AtomLabel{Id = AtomId.moov, ParentId=AtomId.none, Size=8},
        new AtomLabel{Id = AtomId.mdat, ParentId=AtomId.none, Size=8},
        new AtomLabel{Id = AtomId.udta, ParentId=AtomId.moov, Size=8},
        new AtomLabel{Id = AtomId.mvhd, ParentId=AtomId.moov, Size=108, ChildenId = new List<AtomId>{AtomId.tcre, AtomId.tmod} },
        new AtomLabel{Id = AtomId.tcre, ParentId=AtomId.mvhd, Offset=12, Size=4},
        new AtomLabel{Id = AtomId.tmod, ParentId=AtomId.mvhd, Offset=16, Size=4},
        new AtomLabel{Id = AtomId.tsca, ParentId=AtomId.mvhd, Offset=20, Size=4},
        new AtomLabel{Id = AtomId.tpre, ParentId=AtomId.mvhd, Offset=80, Size=4},
        new AtomLabel{Id = AtomId.tpos, ParentId=AtomId.mvhd, Offset=88, Size=4},
        new AtomLabel{Id = AtomId.tsel, ParentId=AtomId.mvhd, Offset=92, Size=4},
        new AtomLabel{Id = AtomId.tcur, ParentId=AtomId.mvhd, Offset=100, Size=4},
        new AtomLabel{Id = AtomId.app_, ParentId=AtomId.udta, Size=(4+4+28+8+16), ChildenId = new List<AtomId>{AtomId.appn, AtomId.appv, AtomId.appg} },
        new AtomLabel{Id = AtomId.appn, ParentId=AtomId.app_, Offset=8, Size=(4+4+20)},
        new AtomLabel{Id = AtomId.appv, ParentId=AtomId.app_, Offset=36, Size=(2+2+2+2)},
        new AtomLabel{Id = AtomId.appg, ParentId=AtomId.app_, Offset=44, Size=16},
        new AtomLabel{Id = AtomId._cxyz, ParentId=AtomId.udta, Size=(4+4+2+2+18), ChildenId = new List<AtomId>{AtomId.geox, AtomId.geoy, AtomId.geoz} },
        new AtomLabel{Id = AtomId.geox, ParentId=AtomId._cxyz, Offset=8, Size=8},
        new AtomLabel{Id = AtomId.geoy, ParentId=AtomId._cxyz, Offset=16, Size=8},
        new AtomLabel{Id = AtomId.geoz, ParentId=AtomId._cxyz, Offset=24, Size=8},
        new AtomLabel{Id = AtomId._cinf, ParentId=AtomId.udta, Size=8+40},
        new AtomLabel{Id = AtomId._cswr, ParentId=AtomId.udta, Size=8+6},
        new AtomLabel{Id = AtomId.LOOP, ParentId=AtomId.udta, Size=8+8},
    };
        /// <summary>
        /// List copy of the table searched by GetLabel and the id constructor; the first entry with
        /// a matching Id wins.
        /// </summary>
        static List<AtomLabel> AtomList = new List<AtomLabel>(atomLabel);
        
        /// <summary>
        /// The setter rewrites only these 4 header bytes and never resizes the array.
        /// </summary>
        public UInt32 Size
        {
            get { return getUInt32(m_theBox, 0); }
            private set { setUInt32(ref m_theBox, 0, value); }
        }

        public string Name
        {
            // Each name byte is widened to one char, so the byte 0xA9 comes back as U+00A9.
            get
            {
                var name = new Char[4];
                Array.Copy(m_theBox, 4, name, 0, 4);
                return new string(name);
            }
            private set { Array.Copy(value.ToCharArray(), 0, m_theBox, 4, 4); }
        }

        public AtomId Id { get; private set; }
        /// <summary>
        /// Returns the buffer itself, not a copy.
        /// </summary>
        public byte[] Box { get { return m_theBox; } private set { m_theBox = value; } }
        /// <summary>
        /// Table entry for Id; null until the id constructor or init sets it.
        /// </summary>
        AtomLabel Label { get; set; }
        /// <summary>
        /// Parent atom, set by the constructor, GetSubAtom or AddSubAtom; extend walks up through
        /// it.
        /// </summary>
        Atom Super { get; set; }

        /// <summary>
        /// Builds a zero-filled box of the table's size for id and writes its size and name.
        /// message selects extra work by its runtime type. A Guid is required when id is uuid and
        /// fills bytes 8-23. An Atom becomes the parent, and this box is appended to it. A String
        /// goes to SetContent as "message" and an Int64 as "looping". Other types are ignored.
        /// </summary>
        public Atom(AtomId id, Object message = null)
        {
            Label = AtomList.Find(x => x.Id == id);
            m_theBox = new byte[Label.Size];
            Size = Label.Size;

            var name = id.ToString().Replace("_c", "©");
            this.Id = id;
            init(name);

            if (this.Id.Equals(AtomId.uuid))
            {
                // The cast needs a boxed Guid; the byte groups are reordered before copying, so
                // the box holds the big-endian form that GetUuid reverses again.
                var uuid = ((Guid)message).ToByteArray();
                uuid = reverseUuid(uuid);
                Array.Copy(uuid, 0, m_theBox, 8, 16);
            }

            if (message != null)
            {
                var type = message.GetType();
                var parameters = new Dictionary<String, Object>();

                if (type.Name.Equals("Atom")){
                    Super = (Atom)message;
                    // AddSubAtom appends the whole box to the parent and grows the parent and its
                    // ancestors by this box's Size.
                    Super.AddSubAtom(this);
                }
                else if (type.Name.Equals("String")){
                    parameters.Add("message", message);
                    SetContent(parameters);
                }
                else if (type.Name.Equals("Int64")){
                    parameters.Add("looping", message);
                    SetContent(parameters);

                    // The name encodes the flag: a count above 1 stores "loop", and any value up
                    // to 1 stores "LOOP"; e.g. 2 gives "loop".
                    if (Id == AtomId.loop || Id == AtomId.LOOP){
                        var abyte = Encoding.UTF8.GetBytes((Int64)message > 1 ? "loop" : "LOOP");
                        Array.Copy(abyte, 0, m_theBox, 4, 4);
                    }
                }
            }
        }

        /// <summary>
        /// Copies buffer, so later changes to the caller's array do not reach this atom, then
        /// derives Id and Label from bytes 4-7. With no buffer the box is 8 zero bytes with no
        /// Label, the blank form getSubAtom starts from.
        /// </summary>
        public Atom(byte[] buffer = null)
        {
            if (buffer != null)
            {
                m_theBox = new byte[buffer.Length];
                Array.Copy(buffer, 0, m_theBox, 0, buffer.Length);
                init("");
            }
            else
            {
                m_theBox = new byte[8];
            }

        }

        /// <summary>
        /// Writes the first four chars of atomName as the name bytes when given. Only when no Label
        /// is set yet, as in the byte-array constructor, Id is looked up from the stored name and
        /// Label from Id.
        /// </summary>
        void init(String atomName)
        {
            if (!string.IsNullOrEmpty(atomName))
            {
                m_theBox[4] = (Byte)atomName[0];
                m_theBox[5] = (Byte)atomName[1];
                m_theBox[6] = (Byte)atomName[2];
                m_theBox[7] = (Byte)atomName[3];
            }

            if (Label == null)
            {
                if (string.IsNullOrEmpty(atomName))
                { atomName = this.Name; }

                Id = IdList.Find(x => x.ToString() == Name);
                Label = GetLabel(Id);
            }
        }

        /// <summary>
        /// Stores the caller's array itself, without copying it or updating Id, Label or anything
        /// derived from the header.
        /// </summary>
        public void SetBox(byte[] box)
        {
            m_theBox = box;
        }

        /// <summary>
        /// Returns a copy of the first child whose name matches id, or null. The scan starts at
        /// byte 0 and tests every byte position, not box by box. The copy is linked to this atom as
        /// Super, so a later extend on it reaches this box.
        /// </summary>
        public Atom GetSubAtom(AtomId id)
        {
            uint index = 0;
            var atom = getSubAtom(ref index, id.ToString().Replace("_c", "©"));

            if (atom != null)
            {
                if (atom.Super == null)
                { atom.Super = this; }

                // getSubAtom fills only the bytes; Id and Label come from the requested id, not
                // from the bytes.
                atom.Id = id;
                atom.Label = GetLabel(id);
            }

            return atom;
        }

        /// <summary>
        /// Finds sub by name past this box's own header and returns false if it is absent. Without
        /// message, sub's bytes overwrite the found box in place, sub.Size bytes long. With
        /// message, _cinf and LOOP are re-encoded and written back through extend(0, ...), which
        /// also updates the ancestors; LOOP changes only for values below 3. Other ids, or LOOP
        /// with 3 or more, change nothing yet still return true.
        /// </summary>
        public bool SetSubAtom(Atom sub, Object message = null)
        {
            UInt32 index = 8;  // skip size and atom name bytes of this Atom
            var atom = getSubAtom(ref index, sub.Name);
            if (atom == null) { return false; }

            if (message != null)
            {
                var parameters = new Dictionary<String, Object>();

                switch (sub.Id)
                {
                    case AtomId._cinf:
                        parameters.Add("message", message);
                        sub.SetContent(parameters);
                        // The changed box is written into this box and its parents.
                        extend(0, sub);
                        break;

                    case AtomId.LOOP:
                        if ((Int64)message < 3)
                        {
                            parameters.Add("looping", message);
                            sub.SetContent(parameters);
                            extend(0, sub);
                        }
                        break;

                    default:
                        // do nothing
                        break;

                }
            }
            else
            {
                // index points at the name, so the box starts 4 bytes earlier at its size field.
                Array.Copy(sub.m_theBox, 0, m_theBox, index - 4, sub.Size);
            }

            return true;
        }

        public bool AddSubAtom(Atom sub)
        {
            // Links sub only if it has no parent yet; sub must not be null, because the next line
            // reads sub.Size.
            if (sub!=null && sub.Super == null){ sub.Super = this; }

            // Grows by the child's whole size. extend appends the child, or, if a box with the
            // same name exists, moves the bytes behind that box forward and writes the child at
            // its start. Every ancestor then grows by the same amount.
            extend(sub.Size, sub);
            return true;
        }

        /// <summary>
        /// Decodes the box by Id in two passes. The switch creates the result, and then each child
        /// field listed in the label is read at its table offset and added to the dictionary. app_
        /// gives Dictionary&lt;AtomId, Object&gt;, _cxyz gives Dictionary&lt;AtomId, Double&gt;,
        /// and mvhd gives Dictionary&lt;TimeStampType, DateTime&gt;. LOOP gives Int64, and the
        /// others give a string.
        /// </summary>
        public Object GetContent()
        {
            Object value = null;
            ushort msgLength = 0;
            String msg = "";

            byte[] bytes = null;
            // Start indexes of the signed numbers in the _cxyz text, filled only for _cxyz and
            // read by the geo cases.
            int[] separator = { -1, -1, -1 };

            switch (Id)
            {
                case AtomId.app_:
                    value = new Dictionary<AtomId, Object>();
                    break;

                case (AtomId._cxyz):
                    value = new Dictionary<AtomId, Double>();
                    var msgLengthBytes = new byte[2];
                    // The text length is a 16-bit big-endian value at bytes 8-9, reversed
                    // unconditionally, so it reads correctly on little-endian hosts; it is clamped
                    // to the bytes after byte 12.
                    Array.Copy(m_theBox, 8, msgLengthBytes, 0, 2);
                    Array.Reverse(msgLengthBytes);
                    msgLength = BitConverter.ToUInt16(msgLengthBytes, 0);
                    if (msgLength > m_theBox.Length - 12) { msgLength = (ushort)Math.Max(0, m_theBox.Length - 12); }
                    // '/' ends the text; as a space it is accepted by Double.Parse, whose default
                    // style allows trailing white space.
                    msg = Encoding.UTF8.GetString(m_theBox, 12, msgLength).Replace('/', ' ');

                    // PLSIGN
                    for (int i = 0; i < 3; i++) { 
                        // Each search starts a third further into the text, giving the latitude,
                        // longitude and altitude signs, or -1. Worked example: "+35.6895+139.6917
                        // " with length 18 searches from 0, 6 and 12 and finds 0, 8 and -1. geox
                        // parses "+35.6895", geoy parses "+139.6917 ", and geoz becomes NaN.
                        separator[i] = msg.IndexOfAny(new[] { '+', '-' }, (i*msgLength)/3); 
                    }

                    break;

                case AtomId.mvhd:
                    value = new Dictionary<TimeStampType, DateTime>();
                    break;

                case (AtomId._cinf):
                    // Text from byte 8 to the smaller of the header size and the array length;
                    // null padding becomes spaces, which are then trimmed.
                    value = Encoding.UTF8.GetString(m_theBox, 8, contentLength(8)).Replace('\0', ' ').Trim();
                    break;

                case (AtomId._cswr):
                    bytes = new byte[contentLength(8)];
                    Array.Copy(m_theBox, 8, bytes, 0, bytes.Length);
                    if (BitConverter.IsLittleEndian){ Array.Reverse(bytes, 2, 2); }

                    // Packed language code of three 5-bit letters, each offset by 0x60; e.g.
                    // 0x15C7 splits into 5, 14 and 7, giving "eng".
                    ushort languageCode = BitConverter.ToUInt16(bytes, 2);
                    // remove pad
                    value = (((char)((((languageCode >> 10) & 0x1F) + 0x60))) + ""
                            + (char)((((languageCode >> 5) & 0x1F) + 0x60)) + ""
                            + (char)((((languageCode >> 0) & 0x1F) + 0x60)));

                    if (BitConverter.IsLittleEndian){ Array.Reverse(bytes, 0, 2); }
                    // The first two content bytes give the text length, big-endian. The text after
                    // the 4-byte prefix is cut to that length or to the bytes present, and it
                    // follows the three letters in the result.
                    var lengthOfCSWR = BitConverter.ToUInt16(bytes, 0);
                    value += Encoding.UTF8.GetString(bytes, 4, Math.Min((int)lengthOfCSWR, bytes.Length - 4)).Replace('\0', ' ').Trim();

                    break;

                case (AtomId.LOOP):
                    bytes = new byte[8];
                    Array.Copy(m_theBox, 8, bytes, 0, 8);
                    // Big-endian 64-bit count at bytes 8-15.
                    if (BitConverter.IsLittleEndian){ Array.Reverse(bytes); }

                    value = BitConverter.ToInt64(bytes, 0);
                    break;

                case (AtomId.uuid):
                    // The bytes after the 8-byte header and 16-byte identifier are read as UTF-8
                    // text.
                    value = Encoding.UTF8.GetString(m_theBox, 24, contentLength(24)).Replace('\0', ' ').Trim();
                    break;

                default:
                    value = "";
                    break;
            }

            // Boxes with no listed children return the first-pass result as is.
            if (Label.ChildenId == null) { return value; }

            foreach (AtomId subId in Label.ChildenId)
            {
                // Positions come from the table, counted from the start of this box. mvhd lists
                // only tcre and tmod, so only Creation and Modification are filled; the other
                // timestamp ids are listed as a child of no table entry.
                int offset = (int)GetLabel(subId).Offset;
                int size = (int)GetLabel(subId).Size;

                // Four bytes suit every timestamp field; getDateTime reverses the array in place,
                // so it is created fresh for each field.
                byte[] raw_value = new byte[4];
                Double doubleValue = 0.0;

                switch (subId)
                {
                    /*
                     * TIME STAMP ATOM
                     */
                    case (AtomId.tcre):
                        Array.Copy(m_theBox, offset, raw_value, 0, size);                        
                        ((Dictionary<TimeStampType, DateTime>)value).Add(TimeStampType.Creation, getDateTime(raw_value));
                        break;

                    case (AtomId.tmod):
                        Array.Copy(m_theBox, offset, raw_value, 0, size);
                        ((Dictionary<TimeStampType, DateTime>)value).Add(TimeStampType.Modification, getDateTime(raw_value));
                        break;

                    case (AtomId.tpre):
                        Array.Copy(m_theBox, offset, raw_value, 0, size);
                        ((Dictionary<TimeStampType, DateTime>)value).Add(TimeStampType.Preview, getDateTime(raw_value));
                        break;

                    case (AtomId.tpos):
                        Array.Copy(m_theBox, offset, raw_value, 0, size);
                        ((Dictionary<TimeStampType, DateTime>)value).Add(TimeStampType.Poster, getDateTime(raw_value));
                        break;

                    case (AtomId.tsel):
                        Array.Copy(m_theBox, offset, raw_value, 0, size);
                        ((Dictionary<TimeStampType, DateTime>)value).Add(TimeStampType.Selection, getDateTime(raw_value));
                        break;

                    case (AtomId.tcur):
                        Array.Copy(m_theBox, offset, raw_value, 0, size);
                        ((Dictionary<TimeStampType, DateTime>)value).Add(TimeStampType.Current, getDateTime(raw_value));
                        break;

                    case (AtomId.tsca):
                        Array.Copy(m_theBox, offset, raw_value, 0, size);
                        ((Dictionary<TimeStampType, DateTime>)value).Add(TimeStampType.Scale, getDateTime(raw_value));
                        break;

                    /*
                     * XYZ ATOM
                     */
                    case (AtomId.geox):
                        // Latitude runs from the start up to the longitude sign.
                        doubleValue = Double.Parse(msg.Substring(0, separator[1]), CultureInfo.InvariantCulture);
                        ((Dictionary<AtomId, Double>)value).Add(AtomId.geox, doubleValue);
                        break;
                    case (AtomId.geoy):
                        if (separator[2] < 0)
                        { doubleValue = Double.Parse(msg.Substring(separator[1]), CultureInfo.InvariantCulture); }
                        else
                        { doubleValue = Double.Parse(msg.Substring(separator[1], (separator[2] - separator[1])), CultureInfo.InvariantCulture); }
                        ((Dictionary<AtomId, Double>)value).Add(AtomId.geoy, doubleValue);
                        break;
                    case (AtomId.geoz):
                        // Altitude exists only when a third sign was found; otherwise NaN, which
                        // SetContent writes as 0.
                        if (separator[2] > 0)
                        { doubleValue = Double.Parse(msg.Substring(separator[2]), CultureInfo.InvariantCulture); }
                        else
                        { doubleValue = Double.NaN; }
                        ((Dictionary<AtomId, Double>)value).Add(AtomId.geoz, doubleValue);
                        break;

                    /*
                     * APP_ ATOM
                     */
                    case (AtomId.appn):
                        // UTF-8 name field with null padding turned into spaces and trimmed.
                        var appName = Encoding.UTF8.GetString(m_theBox, offset, size).Replace('\0', ' ').Trim();
                        ((Dictionary<AtomId, Object>)value).Add(AtomId.appn, appName);
                        break;
                    case (AtomId.appv):
                        var v1 = BitConverter.ToUInt16(m_theBox, offset);
                        var v2 = BitConverter.ToUInt16(m_theBox, (offset + 2));
                        var v3 = BitConverter.ToUInt16(m_theBox, (offset + 4));
                        var v4 = BitConverter.ToUInt16(m_theBox, (offset + 6));
                        ((Dictionary<AtomId, Object>)value).Add(AtomId.appv, v1 + "." + v2 + "." + v3 + "." + v4);
                        break;
                    case (AtomId.appg):
                        var guidByteArray = new byte[16];
                        Array.Copy(m_theBox, offset, guidByteArray, 0, guidByteArray.Length);
                        // reverseUuid changes guidByteArray in place into the field order the Guid
                        // constructor expects.
                        var stringGuid = new Guid(reverseUuid(guidByteArray)).ToString();
                        ((Dictionary<AtomId, Object>)value).Add(AtomId.appg, stringGuid);
                        break;
                    default:
                        break;
                }
            }

            return value;
        }

        /// <summary>
        /// Encodes values into this box by Id, and the keys read must be present or the indexer
        /// throws. app_ needs "appName", "version" and "guid". _cxyz needs Doubles "latitude",
        /// "longitude" and "altitude". mvhd needs "which" and "dateTime", uuid needs "content",
        /// _cinf needs "message", and LOOP needs an Int64 "looping". Only uuid changes the box
        /// length. Each call that does not throw returns true.
        /// </summary>
        public bool SetContent(Dictionary<String, Object> parameters)
        {
            byte[] bytes = null;
            string s = "";

            switch (Id)
            {
                case (AtomId.app_):
                    foreach (AtomId nId in Label.ChildenId)
                    {
                        
                        int offset = (int)GetLabel(nId).Offset;
                        switch (nId)
                        {
                            case (AtomId.appn):
                                s = (string)parameters["appName"];
                                // Cleared first, as the comment is, so a shorter name keeps
                                // nothing of the old one.
                                Array.Clear(m_theBox, offset, (int)GetLabel(nId).Size);
                                Encoding.UTF8.GetBytes(s, 0, s.Length, m_theBox, offset);
                                break;
                            case (AtomId.appv):
                                s = (String)parameters["version"];
                                var v = s.Split('.');
                                var v1 = BitConverter.GetBytes(UInt16.Parse(v[0]));
                                var v2 = BitConverter.GetBytes(UInt16.Parse(v[1]));
                                var v3 = BitConverter.GetBytes(UInt16.Parse(v[2]));
                                var v4 = BitConverter.GetBytes(UInt16.Parse(v[3]));
                                Array.Copy(v1, 0, m_theBox, offset, 2);
                                Array.Copy(v2, 0, m_theBox, (offset + 2), 2);
                                Array.Copy(v3, 0, m_theBox, (offset + 4), 2);
                                Array.Copy(v4, 0, m_theBox, (offset + 6), 2);
                                break;
                            case (AtomId.appg):
                                s = (String)parameters["guid"];
                                // Stored in big-endian field order, which GetContent reverses when
                                // reading appg.
                                bytes = reverseUuid(new Guid(s).ToByteArray());
                                Array.Copy(bytes, 0, m_theBox, offset, bytes.Length);
                                break;
                            default:
                                break;                            
                        }
                    }
                    break;



                case (AtomId._cxyz):
                    // long format of ISO 6709 supports six-character decimals fractions
                   
                    var latitude = (Double)parameters["latitude"];
                    var longitude = (Double)parameters["longitude"];
                    var altitude = (Double)parameters["altitude"];
                    
                    // Double.NaN.Equals is true for NaN, unlike ==, so NaN inputs are written as
                    // 0.
                    if (Double.NaN.Equals(latitude)) { latitude = 0; }
                    if (Double.NaN.Equals(longitude)) { longitude= 0; }
                    if (Double.NaN.Equals(altitude)) { altitude = 0; }

                    // Negative values get '-' from ToString, so only non-negative ones need an
                    // explicit '+', and each field starts with a sign.
                    var latLead = latitude >= 0 ? "+" : "";
                    var lonLead = longitude >= 0 ? "+" : "";
                    var altLead = altitude >= 0 ? "+" : "";

                    // Each value, always with a decimal point, is cut or zero-padded to a fixed width,
                    // 8 characters for latitude and altitude and 9 for longitude, counting the sign.
                    var latStr = latitude .ToString("0.0#######", CultureInfo.InvariantCulture).Length >= 8 ? latitude .ToString("0.0#######", CultureInfo.InvariantCulture).Substring(0, (8-latLead.Length)) : latitude .ToString("0.0#######", CultureInfo.InvariantCulture).PadRight(8 - latLead.Length, '0');
                    var lonStr = longitude.ToString("0.0#######", CultureInfo.InvariantCulture).Length >= 9 ? longitude.ToString("0.0#######", CultureInfo.InvariantCulture).Substring(0, (9-lonLead.Length)) : longitude.ToString("0.0#######", CultureInfo.InvariantCulture).PadRight(9 - lonLead.Length, '0');
                    var altStr = altitude .ToString("0.0#######", CultureInfo.InvariantCulture).Length >= 8 ? altitude .ToString("0.0#######", CultureInfo.InvariantCulture).Substring(0, (8-altLead.Length)) : altitude .ToString("0.0#######", CultureInfo.InvariantCulture).PadRight(8 - altLead.Length, '0');

                    var szFormat = new byte[2];
                    Array.Copy(m_theBox, 8, szFormat, 0, 2);
                    Array.Reverse(szFormat);
                    var msgLength = BitConverter.ToUInt16(szFormat, 0); // original string length. if it is 0 (for backward compatible job) calulate string length and save it from length record.

                    // A zero length means all the space after the 4-byte length field; for the
                    // 30-byte table size that is 30 - 8 - 4 = 18, and it is stored so later reads
                    // find it.
                    if (msgLength == 0)
                    {
                        msgLength = (UInt16)(this.Size - 8 - 4);
                        szFormat = BitConverter.GetBytes(msgLength);
                        Array.Reverse(szFormat);
                        Array.Copy(szFormat, 0, m_theBox, 8, 2);
                    }

                    s = latLead + latStr + lonLead + lonStr;

                    // Latitude and longitude take 17 chars, and altitude is added only if 8 more
                    // fit. With length 18 it is left out; with 26 it fits, giving 25 chars plus
                    // '/'.
                    if (msgLength - s.Length >= 8)
                    { s = s + altLead + altStr; }
                    
                    s = s + "/";
                    bytes = new byte[s.Length * 2];
                    Encoding.UTF8.GetBytes(s, 0, s.Length, bytes, 0);
                    // Copies at most msgLength bytes and never past the box end; bytes beyond the
                    // encoded text are zero.
                    Array.Copy(bytes, 0, m_theBox, 12, Math.Min((int)msgLength, Math.Min(bytes.Length, m_theBox.Length - 12)));
                    break;

                case (AtomId.mvhd):
                    var stampType = (TimeStampType)parameters["which"];
                    var dt = (DateTime)parameters["dateTime"];
                    // Seconds since the 1904 epoch: FileTime counts 100-nanosecond ticks, so the
                    // difference is divided by 10,000,000. Dates on or before the epoch store 0.
                    var ts = (dt > DateTime_1904) ? (dt.ToFileTimeUtc() - DateTime_1904.ToFileTimeUtc()) / 10000000 : 0;
                    var UInt32Bytes = BitConverter.GetBytes(ts);
                    // Only the first 4 of the 8 bytes are copied; on a little-endian host they
                    // hold the low 32 bits and are reversed here into big-endian order.
                    if (BitConverter.IsLittleEndian) { Array.Reverse(UInt32Bytes, 0, 4); }

                    var fillInfo = GetLabel(AtomId.tcre);
                    // which is a bit mask: bit 1 writes the creation field and bit 2 the
                    // modification field; e.g. 3 sets both to the same time.
                    if ((1 & (int)stampType) > 0)
                    {
                        Array.Copy(UInt32Bytes, 0, m_theBox, fillInfo.Offset, fillInfo.Size);
                    }

                    fillInfo = GetLabel(AtomId.tmod);
                    if ((2 & (int)stampType) > 0)
                    {
                        Array.Copy(UInt32Bytes, 0, m_theBox, fillInfo.Offset, fillInfo.Size);
                    }
                    break;

                case (AtomId.uuid):
                    var address = (string)parameters["content"];
                    var length = Encoding.UTF8.GetByteCount(address);
                    // The box grows to the 24 bytes of header and identifier plus the UTF-8 text,
                    // keeping the identifier, and the size header is updated to match.
                    Array.Resize(ref m_theBox, length + 24);
                    Encoding.UTF8.GetBytes(address, 0, address.Length, m_theBox, 24);
                    this.Size = (UInt32)(length + 24);
                    break;

                case (AtomId._cinf):
                    var message = (string)parameters["message"];
                    // The field is cleared first, so a shorter comment keeps nothing of the old
                    // one, and a longer one is cut to the field.
                    Array.Clear(m_theBox, 8, m_theBox.Length - 8);
                    bytes = Encoding.UTF8.GetBytes(message);
                    Array.Copy(bytes, 0, m_theBox, 8, Math.Min(bytes.Length, m_theBox.Length - 8));
                    break;

                case (AtomId.LOOP):
                    // Big-endian 64-bit value at bytes 8-15, the layout GetContent reads; the box
                    // name is set by the constructor or extend, not here.
                    var looping = (Int64)parameters["looping"];
                    bytes = BitConverter.GetBytes(looping);
                    if (BitConverter.IsLittleEndian) { Array.Reverse(bytes); }
                    Array.Copy(bytes, 0, m_theBox, 8, 8);
                    break;



                default:
                    // do nothing
                    break;
            }

            return true;
        }

        /// <summary>
        /// Returns the identifier at bytes 8-23 of a uuid atom in .NET field order; any other atom
        /// gives Guid.Empty.
        /// </summary>
        public Guid GetUuid()
        {
            if (!this.Id.Equals(AtomId.uuid))
            {
                return Guid.Empty;
            }

            byte[] uuid = new byte[16];
            Array.Copy(m_theBox, 8, uuid, 0, 16);
            return new Guid(reverseUuid(uuid));
        }

        public override string ToString()
        {
            // Shows the header size next to the real array length, which can differ, e.g. after
            // SetBox.
            return "[" + Name + "] " + Size + ":" + m_theBox.Length;
        }

        /// <summary>
        /// Returns null for an id with no table entry.
        /// </summary>
        static AtomLabel GetLabel(AtomId id)
        {
            return AtomList.Find(x => x.Id == id);
        }

        /// <summary>
        /// Bytes from start up to the smaller of the header size and the array length, never
        /// negative; e.g. a 48-byte _cinf box read from 8 gives 40.
        /// </summary>
        int contentLength(int start)
        {
            long length = Math.Min((long)Size, (long)m_theBox.Length) - start;
            return length > 0 ? (int)length : 0;
        }

        /// <summary>
        /// Reverses the first three groups, 4, 2 and 2 bytes long, switching between the
        /// little-endian order of Guid.ToByteArray and big-endian order. It works in place and
        /// returns the same array, so two calls restore the input.
        /// </summary>
        byte[] reverseUuid(byte[] uuid)
        {
            Array.Reverse(uuid, 0, 4);
            Array.Reverse(uuid, 4, 2);
            Array.Reverse(uuid, 6, 2);
            return uuid;
        }

        /*
         *  Be careful! This getSubAtom must be used only for main atom not for children 
         *  because header size value is used to check containment.
         *  I.E. do not use this in other atom like _cxyz other than main atoms appMoov or appMeta.
         */
        Atom getSubAtom(ref uint index, string fcc, string alternate_fcc = null)
        {
            // index is where the scan starts and, on return, where the matched name lies, so
            // callers find the box start at index - 4. A match on fcc returns a new atom holding a
            // copy of that box, and a match on alternate_fcc returns a blank 8-byte atom. With no
            // match, null is returned with index one past the last position tested.
            var atom = new Atom();
            // Every position with four bytes left is tested, including positions inside other
            // boxes' data.
            while (index < m_theBox.Length - 4 + 1)
            {
                if (fourccMatch(m_theBox, index, fcc)) {
                    // The size sits in the 4 bytes before the name.
                    var size = getUInt32(m_theBox, index - 4);

                    // A child claiming to be larger than this box is treated as a bare 8-byte
                    // header.
                    if (size > Size) {
                        size = 8;
                    }

                    // The claimed box must fit in the bytes left from its start, or null is
                    // returned.
                    if (size > m_theBox.Length - (index - 4)) {
                        // it is broken file 
                        return null;
                    }

                    byte[] subAtom = new byte[size];
                    // A box that starts within this box's header size but runs past it yields
                    // null.
                    var lenToBeCopied = Math.Min(size, (Size - (index - 4)));

                    if (lenToBeCopied > 0 && lenToBeCopied < size)
                    {
                        // it is broken file 
                        return null;
                    }
                    else
                    {
                        Array.Copy(m_theBox, (index - 4), subAtom, 0, size);        
                    }                    

                    // Only the bytes are set; Id, Label and Super are left for the caller.
                    atom.m_theBox = subAtom;
                    return atom;
                }
                else if (alternate_fcc != null && fourccMatch(m_theBox, index, alternate_fcc))
                {
                    // The blank 8-byte atom is returned, with index at the alternate name.
                    return atom;
                }

                index++;
            }

            return null;
        }
        
        /// <summary>
        /// Writes sub into this box and passes the change up through Super. With extSize &gt; 0,
        /// the buffer and size header grow by extSize. If a box of the same name exists, the bytes
        /// after it move forward by extSize and sub is written at its start; otherwise sub is
        /// appended at the old end. With extSize 0, sub overwrites the found box at its own length.
        /// </summary>
        void extend(UInt32 extSize, Atom sub = null)
        {
            
            if (sub != null) 
            {
                UInt32 index = 0;
                var subAtom = getSubAtom(ref index, sub.Name);
                // True only when the scan ran to its end without a match, leaving index one past
                // the last tested position.
                bool flag_EndOfMoov = (m_theBox.Length - 4 + 1) == index;

                if (extSize > 0)
                {
                    // Size still holds the old header value here; the append and the shift below
                    // read it before it is raised.
                    Array.Resize(ref m_theBox, (int)(Size + extSize));
                    if (subAtom!=null) { // to replace
                        if (flag_EndOfMoov == false) {
                            // End of the existing box. Example: a 16-byte box named at index 100
                            // starts at 96 and ends at 112, so the bytes from 112 up to the old
                            // Size move to 112 + extSize.
                            var destIndex = (index - 4 + subAtom.Size);
                            var lengthOfMoovAfterReplacedTag = (Size - destIndex);
                            Array.Copy(m_theBox, destIndex, m_theBox, (destIndex + extSize), lengthOfMoovAfterReplacedTag);
                        }

                        // SetSubAtom finds the same box again past the header and overwrites it
                        // with sub's bytes.
                        SetSubAtom(sub, null);
                    }
                    else {
                        // A new child goes at the old end of this box.
                        Array.Copy(sub.Box, 0, m_theBox, Size, extSize);
                    }
                    
                    Size += extSize;
                }
                else
                {
                    // As in the constructor, a count above 1 names the box "loop" and anything
                    // else "LOOP"; sub's bytes change before they are copied.
                    if (sub.Id == AtomId.loop || sub.Id == AtomId.LOOP)
                    {
                        var abyte = Encoding.UTF8.GetBytes((Int64)sub.GetContent() > 1 ? "loop" : "LOOP");
                        Array.Copy(abyte, 0, sub.Box, 4, 4);
                    }

                    // changing a tag size to smaller.
                    Array.Copy(sub.Box, 0, m_theBox, (index - 4), sub.Size);
                }
            }

            if (Super != null)
            {
                // The parent finds this atom by name in its own buffer and applies the same step,
                // so each ancestor grows by extSize, or with 0 takes the updated bytes.
                Super.extend(extSize, this);
            }
        }
        
        void setUInt32(ref byte[] data, uint index, uint value)
        {
            // Big-endian: the most significant byte goes first, e.g. 60 becomes 00 00 00 3C.
            data[index + 0] = (byte)((value >> 24));
            data[index + 1] = (byte)((value >> 16));
            data[index + 2] = (byte)((value >> 8));
            data[index + 3] = (byte)((value >> 0));
        }

        UInt64 getUInt64(byte[] data, uint index)
        {
            UInt64 value = 0;
            // Reads 8 bytes as a big-endian unsigned value; value stays 0, so each term is one
            // byte shifted into place.
            value = ((value | ((UInt64)(data[index + 0]))) << 56)
                  | ((value | ((UInt64)(data[1 + index]))) << 48)
                  | ((value | ((UInt64)(data[2 + index]))) << 40)
                  | ((value | ((UInt64)(data[3 + index]))) << 32)
                  | ((value | ((UInt64)(data[4 + index]))) << 24)
                  | ((value | ((UInt64)(data[5 + index]))) << 16)
                  | ((value | ((UInt64)(data[6 + index]))) << 8)
                  | ((value | ((UInt64)(data[7 + index]))) << 0);

            return value;
        }


        UInt32 getUInt32(byte[] data, uint index)
        {
            // Big-endian read, the inverse of setUInt32.
            return (((UInt32)(data[index + 0])) << 24)
                 | (((UInt32)(data[index + 1])) << 16)
                 | (((UInt32)(data[index + 2])) << 8)
                 | (((UInt32)(data[index + 3])) << 0);
        }

        bool fourccMatch(byte[] buffer, UInt32 i, String fcc)
        {
            // Each char is compared by its low byte, so "©xyz" matches the bytes A9 78 79 7A.
            return (buffer[i + 0] == (byte)fcc[0])
                && (buffer[i + 1] == (byte)fcc[1])
                && (buffer[i + 2] == (byte)fcc[2])
                && (buffer[i + 3] == (byte)fcc[3]);
        }

        DateTime getDateTime(byte[] timeBytes)
        {
            // The stored seconds are big-endian and are reversed in place on little-endian hosts;
            // e.g. 00 00 00 3C gives 60 seconds after the 1904 epoch.
            if (BitConverter.IsLittleEndian) { Array.Reverse(timeBytes, 0, 4); }

            return DateTime_1904.AddSeconds(BitConverter.ToUInt32(timeBytes, 0));
        }


    }
}

/*
 * Models one object-dictionary entry of a CANopen-style stack: index, subindex, name, data, access
 * and object type codes, PDO mapping flag, limits and a value. Setters turn text fields such as
 * "=ro", "0x07" or "=1" into the integer codes declared below. A BasicObject can fill several of
 * these fields in one step. The value holds either the hex default string or a typed number from
 * setStringValue. getBytes turns either form into raw bytes for the data type, and ToString
 * decodes those bytes back to decimal text, so the two methods stay consistent.
 */
using System;
using System.Text;
using System.Runtime.Serialization.Formatters.Binary;
using LORRETOR.Parser;

namespace CANStack
{
    /// <summary>
    /// Ordering and equality both use the unsigned index only, so two entries with the same index
    /// but different subindexes compare as equal.
    /// </summary>
    public class ODEntry : IComparable<ODEntry>, IEquatable<ODEntry>
    {
        public const int ACCES_TYPE_CONST = 0;
        public const int ACCES_TYPE_RO = 1;
        public const int ACCES_TYPE_RW = 2;
        public const int ACCES_TYPE_RWR = 3;
        public const int ACCES_TYPE_RWW = 4;
        public const int ACCES_TYPE_WO = 5;

        /// <summary>
        /// Data type codes follow the CANopen numbering, which is why signed and unsigned codes
        /// interleave: 2, 3, 4 are the signed 8, 16 and 32 bit types and 5, 6, 7 the unsigned ones.
        /// </summary>
        public const int DATA_TYPE_S08 = 2;
        public const int DATA_TYPE_U08 = 5;
        public const int DATA_TYPE_S16 = 3;
        public const int DATA_TYPE_U16 = 6;
        public const int DATA_TYPE_S32 = 4;
        public const int DATA_TYPE_U32 = 7;
        public const int DATA_TYPE_F32 = 8;
        public const int DATA_TYPE_CHR = 9;

        /// <summary>
        /// Object type codes follow CANopen numbering (7 variable, 8 array, 9 record);
        /// setObjectType maps any other code to 0.
        /// </summary>
        public const int OBJECT_TYPE_VARIABLE = 7;
        public const int OBJECT_TYPE_ARRAY = 8;
        public const int OBJECT_TYPE_RECORD = 9;

        /// <summary>
        /// Stored unsigned, so indexes from 0x8000 up, as device profiles use, stay positive.
        /// </summary>
        protected ushort index = 0;
        protected short sub_index = 0;
        protected string ID = "";
        protected string name = ""; 
	    /// <summary>
	    /// hasSubEntries reports whether this count is nonzero.
	    /// </summary>
	    protected int subNumber = 0;

        protected int objectType;

	    protected int dataType;
	    /// <summary>
	    /// Size in bytes taken from BasicObject.getDataSize; size() returns it as stored, and it is
	    /// not derived from dataType.
	    /// </summary>
	    protected int byteSize;
	    protected int accessType;
	    protected bool PDOmappable;
	    protected bool mandatory;
	
	    protected string lowLimit = "";
        protected string highLimit = "";
	    protected string defaultValue = "";

        /// <summary>
        /// Holds either a string (hex text for numbers, plain text for CHR) or a boxed number;
        /// getBytes unboxes with casts that need exactly the type setStringValue stores for the
        /// current dataType.
        /// </summary>
        protected object value = null;

        // ----------------------------------------------
        protected ODEntry() { }

        //-----------------------------------------------
        public ODEntry(int index)
        {
            // The cast keeps the low 16 bits, so 0x1A00 stays 0x1A00, 0x8000 stays positive, and a
            // value above 0xFFFF wraps.
            this.index = (ushort)index;
            // Defaults are read-write, U16, size 0 and variable; subindex stays 0 and value stays
            // null until set.
            accessType = ACCES_TYPE_RW;
            dataType = DATA_TYPE_U16;
            byteSize = 0;
            objectType = OBJECT_TYPE_VARIABLE;  
        }

        public ODEntry(BasicObject basic)
        {
            // Index and subindex are not set here and stay 0; the type text from getCANOpenType
            // must be decimal, since setDataType uses int.Parse.
            setName(basic.getName());
            setDataType(basic.getCANOpenType());
            setAccessType(basic.getAccessType());
            setDefaultValue(basic.getDefaultValue());
            // As in copyAttributes, the value starts as the default string.
            value = defaultValue;
            byteSize = basic.getDataSize();
            objectType = OBJECT_TYPE_VARIABLE;
        }

        /// <summary>
        /// Copies the descriptive fields and the default value, but not index, subindex, limits,
        /// mandatory flag, subNumber or byteSize, so the copy keeps its own address and size.
        /// </summary>
        protected void copyAttributes(ODEntry o)
        {
            this.name = o.name;
            ID = o.ID;
            PDOmappable = o.PDOmappable;

            dataType = o.dataType;
            accessType = o.accessType;
            objectType = o.objectType;
            defaultValue = o.defaultValue;
            // The value starts as the default string, which getBytes and ToString both read.
            value = defaultValue;
        }

        private void resetAttributes()
        {
            name = "";
            ID = "";
            PDOmappable = false;

            dataType = 0;
            accessType = 0;
            objectType = 0;
        }

        // ---------------------------------------------------------------------------
        // Get methods.
        public int getIndex()
        {
           // Widened from ushort, so the result is always in the range 0 to 65535.
           return index;
        }

        public int getSubIndex()
        {
            return sub_index;
        }

        // ---------------------------------------------------------------------------
        // Set methods.

        public void setIndex(short index_temp)
        {
            // A negative short maps to the upper half of the range: -32768 becomes 0x8000 and -1
            // becomes 0xFFFF.
            index = (ushort)index_temp;
        }

        public void setSubIndex(short sub_index_temp)
        {
            sub_index = sub_index_temp;
        }

        public void setDataType(String dataType_str)
        {
            // int.Parse throws on text that is not a decimal integer; codes 0 and 1 set the type
            // to 0, a listed code is kept, and any other number leaves the previous type
            // untouched.
            int dataType_temp = int.Parse(dataType_str);

            switch (dataType_temp)
            {
                case 0:
                case 1:
                    dataType = 0;
                    break;

                case DATA_TYPE_S08:
                    dataType = DATA_TYPE_S08;
                    break;

                case DATA_TYPE_U08:
                    dataType = DATA_TYPE_U08;
                    break;

                case DATA_TYPE_S16:
                    dataType = DATA_TYPE_S16;
                    break;

                case DATA_TYPE_U16:
                    dataType = DATA_TYPE_U16;
                    break;

                case DATA_TYPE_S32:
                    dataType = DATA_TYPE_S32;
                    break;

                case DATA_TYPE_U32:
                    dataType = DATA_TYPE_U32;
                    break;

                case DATA_TYPE_F32:
                    dataType = DATA_TYPE_F32;
                    break;

                case DATA_TYPE_CHR:
                    dataType = DATA_TYPE_CHR;
                    break;

                default:
                    break;
            }
        }

        public void setAccessType(String accessType_temp)
        {
            // Leading '=' characters are removed so raw "=ro" style text is accepted; other text
            // leaves the access type unchanged.
            String accesType_trim = accessType_temp.TrimStart(new Char[] {'='});

            // Comparison is exact and case-sensitive, so "RW" or "rw " leaves the access type as
            // it was.
            if (accesType_trim == "rw")
            {
                accessType = ACCES_TYPE_RW;
            }
            else if (accesType_trim == "ro")
            {
                accessType = ACCES_TYPE_RO;
            }
            else if (accesType_trim == "const")
            {
                accessType = ACCES_TYPE_CONST;
            }
            else if (accesType_trim == "rww")
            {
                accessType = ACCES_TYPE_RWW;
            }
            else if (accesType_trim == "rwr")
            {
                accessType = ACCES_TYPE_RWR;
            }
            else if (accesType_trim == "wo")
            {
                accessType = ACCES_TYPE_WO;
            }
        }

        public void setObjectType(String objectType_temp)
        {
            int temp = 0;
            // Hex text must be "0x0" plus digits, e.g. "0x08" gives 8 (array); decimal text must
            // be "0" plus digits, e.g. "07" gives 7. Shorter text makes Substring throw, and
            // "0x0A" gives 10, which the switch turns into 0.
            bool is_hexa = objectType_temp.Contains("x");
            if (is_hexa) // hexa
            {
                objectType_temp = objectType_temp.Substring(3); // remove "0x0"
                temp = int.Parse(objectType_temp, System.Globalization.NumberStyles.AllowHexSpecifier);
            }
            else// decimal
            {
                objectType_temp = objectType_temp.Substring(1); // remove leading "0"
                temp = int.Parse(objectType_temp);
            }

            switch (temp)
            {

                case OBJECT_TYPE_VARIABLE:
                    objectType = OBJECT_TYPE_VARIABLE;
                    break;

                case OBJECT_TYPE_ARRAY:
                    objectType = OBJECT_TYPE_ARRAY;
                    break;

                case OBJECT_TYPE_RECORD:
                    objectType = OBJECT_TYPE_RECORD;
                    break;

                default:
                    objectType = 0;
                    break;
            }
        }

        public void setPDOMap(String PDOMap_temp)
        {
            // The first character is a separator, so "=1" sets true and "=0" or any other
            // remainder sets false; empty text makes Substring throw.
            PDOMap_temp = PDOMap_temp.Substring(1);  // remove first character

            if (PDOMap_temp == "1") PDOmappable = true;
            else PDOmappable = false;
        }

        public void setLowLimit(String str_LowLimit)
        {
            lowLimit = str_LowLimit;
        }

        public void setHighLimit(String str_HighLimit)
        {
            highLimit = str_HighLimit;
        }
        public void setName(String str_ParameterName)
        {
            name = str_ParameterName;
        }

        public void setDefaultValue(String str_DefaultValue)
        {
            defaultValue = str_DefaultValue;
        }
        
        public void setValue(Object Value)
        {
            value = Value;
        }

        // Get methods.
        public Object getValue()
        {
            return value;
        }

        /// <summary>
        /// Numbers are read through getBytes, so the default hex text and a number stored by
        /// setStringValue give the same text.
        /// </summary>
        public override String ToString()
        {
            switch (dataType)
            {

                case DATA_TYPE_S08:
                    // For the text "FF", getBytes reads -1 and stores byte 0xFF; the cast back to
                    // sbyte prints "-1" rather than "255".
                    return ((sbyte)getBytes()[0]).ToString();

                case DATA_TYPE_U08:
                    return getBytes()[0].ToString();

                case DATA_TYPE_S16:
                    // BitConverter reads in the same machine byte order that getBytes wrote in, so
                    // the round trip is exact on any platform.
                    return BitConverter.ToInt16(getBytes(), 0).ToString();

                case DATA_TYPE_U16:
                    return BitConverter.ToUInt16(getBytes(), 0).ToString();

                case DATA_TYPE_S32:
                    return BitConverter.ToInt32(getBytes(), 0).ToString();

                case DATA_TYPE_U32:
                    return BitConverter.ToUInt32(getBytes(), 0).ToString();

                case DATA_TYPE_F32:
                    // With a hex default, getBytes stores the integer as a float, so "A" prints as
                    // 10.
                    return BitConverter.ToSingle(getBytes(), 0).ToString();

                case DATA_TYPE_CHR:
                    return ((string)value).ToString();

                default:
                    break;
            }
            // Type 0, and any code without a case here, gives empty text.
            return "";
        }

        /// <summary>
        /// Expects the value as a hex string, e.g. "1F" for U16 gives bytes 1F 00 in the machine's
        /// byte order, or as the number setStringValue stores. Returns null for unknown types.
        /// </summary>
        public byte[] getBytes()
        {
            byte[] by = null;
            
            switch (dataType)
            {

                case DATA_TYPE_S08:
                    // Hex parsing of a signed type reads the text as two's complement, so "80"
                    // gives -128. A non-string value must be boxed as exactly sbyte, because
                    // unboxing to any other type throws InvalidCastException.
                    sbyte b = value is String ? sbyte.Parse((String)value, System.Globalization.NumberStyles.AllowHexSpecifier) : (sbyte)value;
                    by = new byte[] { (byte)b };
                    break;

                case DATA_TYPE_U08:
                    byte bb = value is String ? byte.Parse((String)value, System.Globalization.NumberStyles.AllowHexSpecifier) : (byte)value;
                    by = new byte[] { bb };
                    break;

                case DATA_TYPE_S16:
                    Int16 i = value is String ? Int16.Parse((String)value, System.Globalization.NumberStyles.AllowHexSpecifier) : (Int16)value;
                    by = BitConverter.GetBytes(i);
                    break;

                case DATA_TYPE_U16:
                    UInt16 ui16 = value is String ? UInt16.Parse((String)value, System.Globalization.NumberStyles.AllowHexSpecifier) : (UInt16)value;
                    by = BitConverter.GetBytes(ui16);
                    break;

                case DATA_TYPE_S32:
                    // Two's-complement hex applies here too: "FFFFFFFF" gives -1 and the bytes FF
                    // FF FF FF.
                    int ii = value is String ? Int32.Parse((String)value, System.Globalization.NumberStyles.AllowHexSpecifier) : (int)value;
                    by = BitConverter.GetBytes(ii);
                    break;

                case DATA_TYPE_U32:
                    UInt32 ui32 = value is String ? UInt32.Parse((String)value, System.Globalization.NumberStyles.AllowHexSpecifier) : (UInt32)value;
                    by = BitConverter.GetBytes(ui32);
                    break;

                case DATA_TYPE_F32:
                    // Hex text is read as an integer and sent as that float value, as
                    // CanOverIp.getBytes does.
                    float f32 = value is String ? Int32.Parse((String)value, System.Globalization.NumberStyles.AllowHexSpecifier) : (float)value;
                    by = BitConverter.GetBytes(f32);
                    break;

                case DATA_TYPE_CHR:
                    // One byte per character; characters outside ASCII are encoded as '?'.
                    ASCIIEncoding ascii = new ASCIIEncoding();
                    by = ascii.GetBytes((String)value);
                    break;

                default:
                    break;
            }

            // Null when dataType has no case above, including 0.
            return by;
        }

        /// <summary>
        /// Parses decimal text and stores a typed value; unknown types leave the value unchanged,
        /// and bad text throws.
        /// </summary>
        public void setStringValue(String val) 
        {
            switch (dataType)
            {
                case DATA_TYPE_S08:
                    // Integers are parsed as decimal text in the current culture, so "200" for S08
                    // throws OverflowException and "1F" throws FormatException.
                    value = sbyte.Parse(val);
                    break;

                case DATA_TYPE_U08:
                    value = byte.Parse(val);
                    break;

                case DATA_TYPE_S16:
                    value = short.Parse(val);
                    break;

                case DATA_TYPE_U16:
                    value = UInt16.Parse(val);
                    break;

                case DATA_TYPE_S32:
                    value = Int32.Parse(val);
                    break;

                case DATA_TYPE_U32:
                    value = UInt32.Parse(val);
                    break;

                case DATA_TYPE_F32:
                    // Commas become dots and the text is read in the invariant culture, so "1,5"
                    // and "1.5" both give 1.5 whatever the machine's culture.
                    val = val.Replace(',', '.');
                    value = float.Parse(val, System.Globalization.CultureInfo.InvariantCulture);
                    break;

                case DATA_TYPE_CHR:
                    // The text is stored as is; ToString returns it unchanged and getBytes returns
                    // its ASCII bytes.
                    value = val;
                    break;
            }        
        }

        public String getID()
        {
            return ID;
        }

        public bool isVariable()
        {
            if (objectType == OBJECT_TYPE_VARIABLE) return true;
            else return false;
        }

        public bool hasSubEntries()
        {
            // Any nonzero subNumber counts as having sub-entries, including a negative one.
            if (subNumber == 0) return false;
            else return true;          
        }

        public int CompareTo(ODEntry o)
        {
            // The comparison is on the unsigned index, so 0x8000 sorts after 0x1000, not before it
            // as a signed short would.
            if (this.index < o.index) return -1;
            if (this.index > o.index) return 1;
            return 0;
        }

        public bool Equals(ODEntry o)
        {
            // Returns true exactly when CompareTo would return 0, so the subindex plays no part.
            if (this.index < o.index) return false;
            if (this.index > o.index) return false;
            return true;
        }

        public void SetPdoMappable(bool mappable)
        {
            PDOmappable = mappable;
        }

        public bool isPdoMappable()
        {
            return PDOmappable;
        }

        public void SetMandatory(bool mandatory)
        {
            this.mandatory = mandatory;
        }

        public bool isMandatory()
        {
            return mandatory;
        }

        public int getDataType()
        {
            return dataType;
        }

        public int size()
        {
            // Returns byteSize as stored, not a size implied by dataType; an entry built from an
            // index alone reports 0.
            return byteSize;
        }
    }
}

/*
 * Describes one object entry read from an XML element: element number, type, default value,
 * access, storage class, name, description and block. The XML constructor first collects the
 * attributes into locals. It then derives an access string from two hex access levels and a
 * storage enum from a short code, and finally stores everything through the setters. The type code
 * is turned both into a type name with a byte size and into a numeric type code.
 */
using System;
using System.Xml;
using System.Globalization;

namespace LORRETOR.Parser {
    public class BasicObject {
        private String name;
        private int elementNumber;
        private String dataType;
        private String canopenType;
        private String defaultValue;
        private String accessType;
        private String description;
        private String block;

        private StorageType storageType;
        /// <summary>
        /// Byte size derived from the type code by setAttributeDataType; it is 0 for unknown types
        /// and for text types with an empty default.
        /// </summary>
        private int dataSize;

        /// <summary>
        /// Leaves description, block, canopenType and dataSize at their field defaults, so
        /// description and block are null here rather than empty.
        /// </summary>
        public BasicObject() {
            name = "";
            elementNumber = 0;
            dataType = "";
            defaultValue = "";
            accessType = "";
        }
        public BasicObject(XmlNode basic) {
            // Defaults used when an attribute is absent: element 1, both access levels 0x0A (which
            // yields no access string below) and default text "0".
            int num = 1;
            int accessTypeRead = 0x0A;
            int accessTypeWrite = 0x0A;
            String typ = "";
            String def = "0";
            String val = "";
            String accessType = "";
            String dsc = "";
            String sty = "";
            String block = "";
            XmlAttributeCollection xmlAttrCol = basic.Attributes;
            { //#region
                // Attribute names are matched exactly and case-sensitively; unknown names are
                // ignored, and a repeated name keeps its last value.
                foreach(XmlAttribute attr in xmlAttrCol) {
                    if (attr.Name.Equals("num")) {
                        num = short.Parse(attr.Value);
                    }
                    else if (attr.Name.Equals("typ")) {
                        typ = attr.Value;
                    }
                    else if (attr.Name.Equals("def")) {
                        def = attr.Value;
                    }
                    else if (attr.Name.Equals("accrea")) {
                        // Access levels are read as hex without a prefix, so "0A" gives 10;
                        // short.Parse throws on non-hex text such as "0x0A", and the constructor
                        // does not catch it.
                        accessTypeRead = short.Parse(attr.Value, NumberStyles.HexNumber); 
                    }
                    else if (attr.Name.Equals("accwri")) {
                        accessTypeWrite = short.Parse(attr.Value, NumberStyles.HexNumber); 
                    }
                    else if (attr.Name.Equals("sty")) {
                        sty = attr.Value;
                    }
                    else if (attr.Name.Equals("dsc")) {
                        dsc = attr.Value;
                    }
                    else if (attr.Name.Equals("blk")) {
                        block = attr.Value;
                    }
                    else if (attr.Name.Equals("val")) {
                        val = attr.Value;
                    }
                }
            }
            //#endregion
            { //#region
                // A level of 4 or less counts as allowed. Read 2 with write 0x0A gives "ro", both
                // at 4 or less give "rw", and both above 4 leave accessType empty.
                if (accessTypeRead <= 4) {
                    if (accessTypeWrite <= 4) {
                        accessType = "rw";
                    }
                    else {
                        accessType = "ro";
                    }
                }
                else {
                    if (accessTypeWrite <= 4) {
                        accessType = "wo";
                    }                    
                }
            }
            //#endregion
            { //#region
            
                // Storage codes are compared case-sensitively; a missing or unrecognized code
                // falls back to RAM_MEMORY, the same as "ram".
                if (sty.Equals("rom")) {
                    setStorageType(StorageType.ROM_MEMORY);
                }
                else if (sty.Equals("ram")) {
                    setStorageType(StorageType.RAM_MEMORY);
                }
                else if (sty.Equals("cus")) {
                    setStorageType(StorageType.CUSTOMER_SETTINGS);
                }
                else if (sty.Equals("fac")) {
                    setStorageType(StorageType.FACTORY_SETTINGS);
                }
                else if (sty.Equals("ext")) {
                    setStorageType(StorageType.EXTENDED_SETTINGS);
                }
                else {
                    setStorageType(StorageType.RAM_MEMORY);
                }
            }
         //#endregion
            setElementNumber(num);
            // The default is set first, so for "chr" the data size is the length of "def".
            setDefaultValue(def);
            setAttributeDataType(typ);
            // The numeric code is stored as decimal text, so "u16" becomes "6" and an unknown type
            // becomes "0".
            setCANOpenType((getAttributeCANOpenType(typ)).ToString());
            setAccessType(accessType);
            setName(val);
            setDescription(dsc);
            setBlock(block);
        }
        public void setName(String name) {
             this.name = name;
        }
        public String getName() {
            return name;
        }
        public void setDescription(String val) {
            description = val;
        }
        public String getDescription() {
            return description;
        }
        public void setElementNumber(int elementNumber) {
            this.elementNumber = elementNumber;
        }
        public int getElementNumber() {
            return elementNumber;
        }
        public String getDataType() {
            return dataType;
        }
        public void setCANOpenType(String canopenType) {
            this.canopenType = canopenType;
        }
        public String getCANOpenType() {
            return canopenType;
        }
        public void setDefaultValue(String defaultValue) {
            this.defaultValue = defaultValue;
        }
        public String getDefaultValue() {
            return defaultValue;
        }
        public void setAccessType(String accessType) {
            this.accessType = accessType;
        }
        public String getAccessType() {
            return accessType;
        }
        public int getDataSize() {
            return dataSize;
        }
        /// <summary>
        /// Maps the short type code to a fixed number from 2 to 9; any other code, including an
        /// empty one, gives 0.
        /// </summary>
        private int getAttributeCANOpenType(string type) {
            if (type.Equals("s08"))
                return 2;
            if (type.Equals("s16"))
                return 3;
            if (type.Equals("s32"))
                return 4;
            if (type.Equals("u08"))
                return 5;
            if (type.Equals("u16"))
                return 6;
            if (type.Equals("u32"))
                return 7;
            if (type.Equals("f32"))
                return 8;
            if (type.Equals("chr"))
                return 9;
            return 0;
        }
        /// <summary>
        /// Sets the type name and the byte size together; every matched branch returns after
        /// setting both, and an unmatched code ends with an empty name and size 0.
        /// </summary>
        private void setAttributeDataType(string type) {
            if (type.Equals("s08")) {
                dataType = "INT8";
                dataSize = 1;
                return;
            }
            if (type.Equals("s16")) {
                dataType = "INT16";
                dataSize = 2;
                return;
            }
            if (type.Equals("s32")) {
                dataType = "INT32";
                dataSize = 4;
                return;
            }
            if (type.Equals("u08")) {
                dataType = "UINT8";
                dataSize = 1;
                return;
            }
            if (type.Equals("u16")) {
                dataType = "UINT16";
                dataSize = 2;
                return;
            }
            if (type.Equals("u32")) {
                dataType = "UINT32";
                dataSize = 4;
                return;
            }
            if (type.Equals("f32")) {
                dataType = "FLOAT32";
                dataSize = 4;
                return;
            }
            if (type.Equals("chr")) {
                dataType = "STRING";
                // The size is the character count of the default text: "ABCD" gives 4, and with no
                // "def" attribute the constructor's default "0" gives 1.
                if (defaultValue != null && (defaultValue.Length > 0)) {
                    dataSize = defaultValue.Length;
                }
                else {
                    dataSize = 0;
                }
                return;
            }
            dataType = "";
            dataSize = 0;
        }
        public void setStorageType(StorageType storageType) {
            this.storageType = storageType;
        }
        public StorageType getStorageType() {
            return storageType;
        }
        public void setBlock(String block) {
            this.block = block;
        }
        public String getBlock() {
            return block;
        }
    }
}

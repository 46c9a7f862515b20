/*
 * Packs and unpacks objects whose fields carry a bit-length attribute into a dense,
 * most-significant-bit-first byte stream. PutIntoBuffer and ToByteArray walk the instance fields
 * found by reflection, take the low Length bits of each and write them back to back. GetFromBuffer
 * and FromByteArray walk the same fields and read the bits back the same way. Both directions rely
 * on GetFields returning the fields in the same order, and fields without the attribute take no
 * bits.
 */
using System;
using System.Reflection;

namespace LansaLin
{
    static class BitFields
    {
        /// <summary>
        /// Marks a field as taking Length bits in the packed layout; AllowMultiple is false, so a
        /// field has at most one, which the attrs.Length == 1 checks rely on.
        /// </summary>
        [AttributeUsage(AttributeTargets.Field, AllowMultiple=false)]
        public sealed class BitFieldLengthAttribute : Attribute
        {
            int length;

            public BitFieldLengthAttribute(int length)
            {
                this.length = length;
            }

            public int Length
            {
                get { return length; }
            }
        }
	 
        // MASKS[n] holds the lowest n bits set
        private static readonly ulong[] MASKS = new ulong[65] ;
        /// <summary>
        /// Builds MASKS so that, for example, MASKS[3] is 0b111 and MASKS[64] has every bit set;
        /// bit lengths must stay within 0 to 64 to index it.
        /// </summary>
        static  BitFields(){
            MASKS[0]=0x0;
            for(int i=1;i<MASKS.Length;i++) {
                MASKS[i] = (MASKS[i - 1] << 1) | 0x1UL;
            }
        }
		
        /// <summary>
        /// length is in bytes and must cover the sum of all field bit lengths, rounded up; spare
        /// low bits of the last byte stay zero.
        /// </summary>
        public static void PutIntoBuffer <T>(T value, PutBuffer buf, int length)
        {
            byte[] bytes = new byte[length];
            ToByteArray<T>(value,bytes);
            buf.PutRawBytes(bytes);
        }
		
        private static void ToByteArray <T>(T value, byte[] bytes)
        {
            int i = 0;
            int j = 0;
            Type type = value.GetType();
            FieldInfo[] info = type.GetFields(
                BindingFlags.Instance | BindingFlags.Public 
                | BindingFlags.NonPublic
            );

            foreach (FieldInfo each in info) {
                object[] attrs = each.GetCustomAttributes(
                    typeof(BitFieldLengthAttribute),false
                );

                if (attrs.Length == 1) {
                    int bitfield = ((BitFieldLengthAttribute)attrs[0]).Length;
                    object obj = each.GetValue(value);
					
                    ulong each_val;
                    // A value Convert.ToUInt64 rejects, such as a negative number, is logged and
                    // written as zero bits.
                    try {
                        each_val = Convert.ToUInt64(obj);
                    } catch (Exception x) {
                        D.Dump(D.LEVEL.ERROR, x);
                        each_val = 0UL;
                    }
					
                    ulong mask = MASKS[bitfield];
                    each_val &= mask;
					
                    // Emits the field's bits from high to low, so a 3-bit 5 followed by a 5-bit 3
                    // fills one byte as 10100011, or 0xA3; OR-ing works because the array starts
                    // all zero.
                    for (int k = 0; k < bitfield; k++) {
                        byte get_val = (byte)((each_val >> (bitfield - 1 - k)) & 0x01UL);
                        bytes[i] |=  (byte) (get_val << (7 - j));
                        j++;
                        if (j == 8) {
                            i++;
                            j = 0;
                        }
                    }
                }
            }
        }
		
        public static void GetFromBuffer <T>(T value, GetBuffer buf, int length)
        {
            byte[] bytes = buf.Get(length);
            FromByteArray<T>(value,bytes);
        }

        public static void FromByteArray <T>(T value, byte[] bytes)
        {
            int i = 0;
            int j = 0;
            Type type = value.GetType();
            FieldInfo[] info = type.GetFields(
                BindingFlags.Instance | BindingFlags.Public 
                | BindingFlags.NonPublic
            );

            foreach (FieldInfo each in info) {
                object[] attrs = each.GetCustomAttributes(
                    typeof(BitFieldLengthAttribute), false
                );

                if (attrs.Length == 1) {
					
                    int bitfield = ((BitFieldLengthAttribute)attrs[0]).Length;
                    ulong each_val = 0;
					
                    // Mirrors the writer by shifting each read bit in at the bottom, so the bits
                    // 101 rebuild 5.
                    for (int k = 0; k < bitfield; k++) {
                        byte get_val =  (byte)((bytes[i] >> (7 - j)) & 0x01);
                        each_val = (each_val << 1) | get_val;
                        j++;
                        if (j == 8) {
                            i++;
                            j = 0;
                        }
                    }
					
                    // The field's current value supplies its runtime type; enums need
                    // Enum.ToObject because Convert.ChangeType cannot produce an enum type.
                    object obj = each.GetValue(value);
                    Type fieldType = obj.GetType();
                    object result;
                    if(fieldType.IsEnum)  result = Enum.ToObject(fieldType,each_val);
                    else  result = Convert.ChangeType(each_val,fieldType);
                    each.SetValue(value,result);
                }
            }
        }
    }
}

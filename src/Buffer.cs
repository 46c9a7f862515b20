/*
 * PutBuffer queues typed values and lays them out as bytes only in ToByteArray or ToRawByteArray.
 * It keeps a running byte length so that the output array is allocated once at its final size.
 * GetBuffer reads the same layouts back from an array with a moving offset. It starts after the
 * packet header unless another offset is given. A reader must take values in the same order and at
 * the same widths they were written.
 */
using System;
using System.Net;
using System.Collections.Generic;

namespace LansaLin {
	internal class PutBuffer {

		public PutBuffer() {
			myQueue = new LinkedList<PutBufferQueue>();

			Clear();
		}

		public bool					IsEmpty {
			// Emptiness is judged by byte count, so queuing only zero-length raw arrays still
			// counts as empty.
			get { return myLength == 0; }
		}

		public void					Clear() {
			myQueue.Clear();
			myLength = 0;
		}

		public void					PutBool(bool b) {
			PutByte((b) ? ((byte)1) : ((byte)0));
		}

		public void					PutByte(byte b) {
			var Item = new PutBufferQueue();
			Item.type = ItemType.IT_I8;
			Item.IntVal = b;
			myQueue.AddLast(Item);
			myLength += 1;
		}

		public void					Put16(short v) {
			var Item = new PutBufferQueue();
			Item.type = ItemType.IT_I16;
			Item.IntVal = v;
			myQueue.AddLast(Item);
			myLength += 2;
		}

		public void					Put16(ushort v) {
			Put16((short)v);
		}

		public void					Put32(int v) {
			var Item = new PutBufferQueue();
			Item.type = ItemType.IT_I32;
			Item.IntVal = v;
			myQueue.AddLast(Item);
			myLength += 4;
		}

		public void					Put32(uint v) {
			Put32((int)v);
		}

		/// <summary>
		/// The queue item holds only an int, so a 64-bit value is encoded here at once and queued
		/// as raw bytes.
		/// </summary>
		public void					Put64(long v) {
			var buff = new byte[8];
			Utils.PutInt64(buff, 0, v);			
			PutRawBytes(buff);
		}

		public void					Put64(ulong v) {
			Put64((long)v);
		}

		public void					PutDateTime(DateTime dt) {
			var num = dt.ToBinary();
			Put64(num);
		}

		public void					PutStr16(byte[] bytes) {
			var Item = new PutBufferQueue();
			Item.type = ItemType.IT_STR16;
			Item.BytesVal = bytes;
			myQueue.AddLast(Item);
			// The length counts the 2-byte prefix plus the bytes. For example, a 3-byte string
			// adds 5.
			myLength += 2 + Item.BytesVal.Length;
		}

		public void					PutStr16(string str) {
			if(str == null) { str = string.Empty; }
			var buff = StringLib.StrToBytes(str);
			PutStr16(buff);
		}

		public void					PutIPEndPoint(IPEndPoint ep) {
			var buffAddr = ep.Address.GetAddressBytes();

			// The layout is one length byte, then the address bytes, then a 2-byte port. An IPv4
			// endpoint therefore takes 1+4+2 = 7 bytes and an IPv6 endpoint takes 19.
			var buff = new byte[1 + buffAddr.Length + 2];
			buff[0] = (byte)buffAddr.Length;
			Array.Copy(buffAddr, 0, buff, 1, buffAddr.Length);
			Utils.PutInt16(buff, 1 + buffAddr.Length, (ushort)ep.Port);
			PutRawBytes(buff);
		}

		public void					PutRawBytes(byte[] bytes) {
			var Item = new PutBufferQueue();
			Item.type = ItemType.IT_RAWBYTES;
			Item.BytesVal = bytes;
			myQueue.AddLast(Item);
			myLength += Item.BytesVal.Length;
		}

		/// <summary>
		/// The width follows the enum's underlying type, and GetEnum&lt;T&gt; mirrors this switch.
		/// Any other underlying type is reported through D.NeverHere and writes nothing.
		/// </summary>
		public void					PutEnum(Enum e) {
			switch (e.GetTypeCode()) {
				case TypeCode.UInt32: Put32(Convert.ToUInt32(e)); break;
				case TypeCode.Int32: Put32(Convert.ToInt32(e)); break;
				case TypeCode.UInt16: Put16(Convert.ToUInt16(e)); break;
				case TypeCode.Int16: Put16(Convert.ToInt16(e)); break;
				case TypeCode.Byte: PutByte(Convert.ToByte(e)); break;
				default:
					D.NeverHere();
					break;
			}
		}

		public byte[]				ToByteArray(TOKEN_ID TokId) {
			// UNKNOWN is reserved for headerless output from ToRawByteArray, so it is rejected
			// here.
			if(TokId == TOKEN_ID.UNKNOWN) {
				D.NeverHere();
				return null;
			}

			return _ToByteArray(TokId);
		}

		public byte[]				ToRawByteArray() {
			return _ToByteArray(TOKEN_ID.UNKNOWN);
		}

		private byte[]				_ToByteArray(TOKEN_ID TokId) {
			byte[] ret;
			int offset;
			if (TokId == TOKEN_ID.UNKNOWN) {
				ret = new byte[myLength];
				offset = 0;
			} else {
				// The header holds the token id byte at index 0 and the payload length as 32 bits
				// at index 1. That length excludes the header itself, and the payload starts at
				// PACKET_HEADER_LENGTH.
				ret = new byte[SOCKET_CONST.PACKET_HEADER_LENGTH + myLength];
				ret[0] = (byte)TokId;
				Utils.PutInt32(ret, 1, myLength);
				offset = SOCKET_CONST.PACKET_HEADER_LENGTH;
			}

			// Each case advances the offset by the same amount its Put method added to myLength,
			// so the array is filled exactly to its end.
			foreach(var item in myQueue) {
				switch(item.type) {
				case ItemType.IT_I8:
					ret[offset] = (byte)item.IntVal;
					offset++;
				break;

				case ItemType.IT_I16:
					Utils.PutInt16(ret, offset, (short)item.IntVal);
					offset += 2;
				break;

				case ItemType.IT_I32:
					Utils.PutInt32(ret, offset, item.IntVal);
					offset += 4;
				break;

				case ItemType.IT_I64:
					Utils.PutInt64(ret, offset, item.IntVal);
					offset += 8;
				break;

				case ItemType.IT_STR16:
					Utils.PutInt16(ret, offset, (short)item.BytesVal.Length);
					Array.Copy(item.BytesVal, 0, ret, offset + 2, item.BytesVal.Length);
					offset += 2 + item.BytesVal.Length;
				break;

				case ItemType.IT_RAWBYTES:
					Array.Copy(item.BytesVal, 0, ret, offset, item.BytesVal.Length);
					offset += item.BytesVal.Length;
				break;

				default:
					D.NeverHere();
					return null;
				}
			}
			return ret;
		}

		private enum			ItemType {
			IT_I8, IT_I16, IT_I32, IT_I64, IT_STR16, IT_RAWBYTES
		}

		private struct			PutBufferQueue {
			public ItemType		type;
			public int			IntVal;
			public byte[]		BytesVal;
		}

		private LinkedList<PutBufferQueue>	myQueue;
		private int				myLength;
	}

	internal class GetBuffer {

		public GetBuffer(byte[] src) {
			//offset = 5 OF ORIGINAL BUFFER
			myBytes = src;
			// This constructor skips the packet header written by PutBuffer.ToByteArray.
			myOffset = SOCKET_CONST.PACKET_HEADER_LENGTH;
		}

		public GetBuffer(byte[] src, int offset) {
			//offset = ANY OF ORIGINAL BUFFER
			myBytes = src;
			myOffset = offset;
		}

		public bool				GetBool() {
			var ret = GetByte();
			return (ret != 0);
		}

		public byte				GetByte() {
			// The scalar getters do no range check of their own. Only Get, GetStr16, GetIPEndPoint
			// and Get32uArray call EnsureRemain.
			var ret = myBytes[myOffset];
			myOffset += 1;
			return ret;
		}

		public short			Get16() {
			var ret = Utils.Int16(myBytes, myOffset);
			myOffset += 2;
			return ret;
		}

		public ushort			Get16u() {
			return (ushort)Get16();
		}

		public int				Get32() {
			var ret = Utils.Int32(myBytes, myOffset);
			myOffset += 4;
			return ret;
		}

		public uint				Get32u() {
			return (uint)Get32();
		}

		public uint[]			Get32uArray(int count) {
			// The multiply is done in long so that a large count cannot wrap past the check. A
			// negative count throws before anything is allocated.
			EnsureRemain((long)count * 4);
			var ret = new uint[count];

			for(int i=0; i<count; i++) {
				ret[i] = Get32u();
			}

			return ret;
		}

		public long				Get64() {
			var ret = Utils.Int64(myBytes, myOffset);
			myOffset += 8;
			return ret;
		}

		public ulong			Get64u() {
			return (ulong)Get64();
		}

		public DateTime			GetDateTime() {
			var num = Get64();
			var dt = DateTime.FromBinary(num);
			return dt;
		}

		public byte[]			Get(int len) {
			EnsureRemain(len);
			var ret = new byte[len];
			Array.Copy(myBytes, myOffset, ret, 0, len);
			myOffset += len;
			return ret;
		}

		public byte[]			GetBytes16() {
			var Len = Get16();
			// A zero length yields null rather than an empty array, whereas GetStr16 yields an
			// empty string.
			if(Len == 0) {
				return null;
			}
			var ret = Get(Len);
			return ret;
		}

		public string			GetStr16() {
			var Len = Get16();
			// The prefix is read as a signed short, so a value of 0x8000 or more becomes negative
			// and fails this check.
			EnsureRemain(Len);
			string ret;
			if(Len == 0) {
				ret = string.Empty;
			} else {
				ret = StringLib.BytesToStr(myBytes, myOffset, Len);
			}
			myOffset += Len;

			return ret;
		}

		public IPEndPoint		GetIPEndPoint() {
			var LenAddr = myBytes[myOffset];
			// The length byte is read before the check, and the check then covers that byte, the
			// address and the port together.
			EnsureRemain(1 + LenAddr + 2);
			var buffAddr = new byte[LenAddr];
			Array.Copy(myBytes, myOffset + 1, buffAddr, 0, LenAddr);
			var Port = Utils.Int16u(myBytes, myOffset + 1 + LenAddr);
			myOffset += 1 + LenAddr + 2;
			// IPAddress accepts only 4- or 16-byte arrays, so any other length byte makes this
			// throw.
			var ret = new IPEndPoint(new IPAddress(buffAddr), Port);
			return ret;
		}

		public T				GetEnum<T>() {
			var ty = typeof(T);
			var tc = Type.GetTypeCode(ty);

			object ret = null;
			switch(tc) {
				case TypeCode.UInt32: ret = Enum.ToObject(ty, Get32u()); break;
				case TypeCode.Int32: ret = Enum.ToObject(ty, Get32()); break;
				case TypeCode.UInt16: ret = Enum.ToObject(ty, Get16u()); break;
				case TypeCode.Int16: ret = Enum.ToObject(ty, Get16()); break;
				case TypeCode.Byte: ret = Enum.ToObject(ty, GetByte()); break;
				default:
					D.NeverHere();
					return default(T);
			}

			return (T)ret;
		}

		public int				Remain {
			get { return myBytes.Length - myOffset; }
		}

		public byte[]			GetBufferBytes() {
            //CAUTION! returns original array
			return myBytes;
		}

		public int				BufferOffset {
			get { return myOffset; }
		}

		private void			EnsureRemain(long len) {
			// Any request that is negative or longer than the remaining bytes throws
			// IndexOutOfRangeException.
			if (len < 0 || len > Remain) {
				throw new IndexOutOfRangeException();
			}
		}

		private int				myOffset;

		private byte[]			myBytes;
	}
}

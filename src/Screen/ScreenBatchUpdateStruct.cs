/*
 * Holds one batch of screen updates: optional size bytes, a list of bitmap parts and a list of
 * whiteboard items, with the bitmap part list created on first use.
 */
using System;
using System.Collections.Generic;

namespace LansaLin.Screen
{
    class MouseBoardDataStruct
    {
        public PACKET.WHITEBOARD_CODE wbcode;
        public byte[] bytes;
    }
    class BitmapPartStruct : IDisposable
    {
        public int pos;
        public byte[] bytes;

        public void Dispose()
        {
            bytes = null;
            GC.SuppressFinalize(this);
        }
    }
    class ScreenBatchUpdate : IDisposable
    {
        public byte[] size;
        public LinkedList<BitmapPartStruct> BitmapPartList;
        public LinkedList<MouseBoardDataStruct> MouseBoardList;

        public void Dispose()
        {
            ClearList();
            GC.SuppressFinalize(this);
        }

        public void AddToBitmapPart(BitmapPartStruct bp)
        {
            if (BitmapPartList == null) { BitmapPartList = new LinkedList<BitmapPartStruct>(); }
            BitmapPartList.AddLast(bp);
        }
        public void ClearList()
        {
            size = null;
            Utils.SafeClear(ref BitmapPartList);
            Utils.SafeClear(ref MouseBoardList);
        }
        /// <summary>
        /// Empty only when all three fields are null; a list that exists but holds no entries still
        /// counts as non-empty.
        /// </summary>
        public bool IsEmpty()
        {
            return MouseBoardList == null && size == null && BitmapPartList == null;
        }
    }
}

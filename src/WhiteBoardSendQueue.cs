using System.Collections.Generic;
using System.Linq;

namespace LansaLin {
    /// <summary>
    /// FIFO of whiteboard items that coalesces consecutive MOUSE_MOVE entries, so only the latest
    /// position of a drag waits in the queue. For example, MOUSE_DOWN, MOVE a, MOVE b, MOUSE_UP is
    /// queued as MOUSE_DOWN, b, MOUSE_UP. After a MOUSE_DOWN_FOLLOW action, moves are not merged,
    /// so every point is kept. CLEAR_WHITEBOARD discards everything pending before queuing itself.
    /// A default (null) item is ignored after the switch, but a clear still takes effect. Dequeue
    /// returns default when the queue is empty.
    /// </summary>
    class WhiteBoardSendQueue<T> {
        private LinkedList<T> myQueue;

        /// <summary>
        /// Last code other than MOUSE_MOVE; it decides whether later moves may merge.
        /// </summary>
        private PACKET.WHITEBOARD_CODE myLastActionCode;
        /// <summary>
        /// Code of the item now at the tail; a move merges only when this is also MOUSE_MOVE.
        /// </summary>
        private PACKET.WHITEBOARD_CODE myLastAddedCode;

        public WhiteBoardSendQueue() {
            myQueue = new LinkedList<T>();
            myLastActionCode = PACKET.WHITEBOARD_CODE.INVALID;
            myLastAddedCode = PACKET.WHITEBOARD_CODE.INVALID;
        }

        public void Clear() {
            myQueue.Clear();
            myLastActionCode = PACKET.WHITEBOARD_CODE.INVALID;
            myLastAddedCode = PACKET.WHITEBOARD_CODE.INVALID;
        }

        public void Enqueue(PACKET.WHITEBOARD_CODE wbcode, T item) {
            bool merge;

            switch (wbcode) {
                case PACKET.WHITEBOARD_CODE.CLEAR_WHITEBOARD:
                    myQueue.Clear();
                    myLastActionCode = PACKET.WHITEBOARD_CODE.INVALID;
                    merge = false;
                    myLastAddedCode = PACKET.WHITEBOARD_CODE.INVALID;
                    break;
                case PACKET.WHITEBOARD_CODE.UNDO_WHITEBOARD:
                    merge = false;
                    break;
                case PACKET.WHITEBOARD_CODE.MOUSE_UP:
                case PACKET.WHITEBOARD_CODE.ADD_TEXT_LINE:
                    merge = false;
                    break;
                case PACKET.WHITEBOARD_CODE.MOUSE_MOVE:
                    if (myLastActionCode==PACKET.WHITEBOARD_CODE.MOUSE_DOWN_FOLLOW)
                        merge = false;
                    else
                        merge = true;
                    break;
                default:
                    merge = false;
                    break;
            }

            if (Equals(default(T), item))
                return;

            // Merging overwrites the tail value in place, so the queue length does not grow during
            // a drag.
            if (merge && myQueue.Count>0 && myLastAddedCode== wbcode) {
                myQueue.Last.Value = item;
            } else {
                myQueue.AddLast(item);
                myLastAddedCode = wbcode;
            }

            // Moves never update myLastActionCode, so a MOUSE_DOWN_FOLLOW stays in effect for the
            // whole drag.
            if (wbcode != PACKET.WHITEBOARD_CODE.MOUSE_MOVE) {
                myLastActionCode = wbcode;
            }
        }
        public T Dequeue() {
            if (myQueue.Count>0) {
                T value = myQueue.First.Value;
                myQueue.RemoveFirst();
                return value;
            }
            return default(T);
        }
        public int Count { get { return myQueue.Count; } }
        /// <summary>
        /// Returns a snapshot copy in queue order; the queue itself is unchanged.
        /// </summary>
        public T[] ToArray() {
            T[] array = myQueue.ToArray();
            return array;
        }
    }
}

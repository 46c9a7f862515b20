/*
 * Holds a cursor onto a node of one LinkedList<T>. Init places it on a target node or on the node
 * after it, falling back to the list's first node when the target is null or detached. Next moves
 * forward only when a following node exists.
 */
using System.Collections.Generic;

namespace LansaLin {
	//for move next and notifying. Be serious node = null / Next == null / Node.List == null
	internal class ListListAutoNode<T> {
		public ListListAutoNode(LinkedList<T> list) {
			myList = list;
			myNode = null;
		}

		public void						Init(LinkedListNode<T> target, bool next) {
			if(target == null) {
				myNode = myList.First;
			} else {
				if(target.List == null) {
					myNode = myList.First;
				} else {
					if(next) {
						myNode = target.Next;
					} else {
						myNode = target;
					}
				}
			}
		}

		public void						InitAsFirst() {
			myNode = myList.First;
		}

		/// <summary>
		/// This dereferences the current node, so check IsNull first. At the last node it returns
		/// false and stays put.
		/// </summary>
		public bool						Next() {
			if(myNode.Next == null) {
				return false;
			}

			myNode = myNode.Next;
			return true;
		}

		public bool						IsNull {
			get { return myNode == null; }
		}

		public LinkedListNode<T>		Node {
			get { return myNode; }
		}

		public T						Value {
			get { return myNode.Value; }
		}

		private LinkedListNode<T>		myNode;
		private LinkedList<T>			myList;
	}
}

/*
 * A thread-safe list in which every operation holds LOCK_OBJ. The inner list is created lazily on
 * the first Add. GetAll hands the whole list to the caller and resets the field to null, which
 * drains it; the next Add then starts a new list. After disposal, Add is ignored, GetAll returns
 * null and Remove returns default(T).
 */
using System.Collections.Generic;

namespace LansaLin
{
    internal sealed class MutexList<T> : DisposableClass
    {
        protected readonly object LOCK_OBJ = new object();
        private LinkedList<T> myList;

        protected override void FreeRessources()
        {
            lock (LOCK_OBJ)
            {
                Utils.SafeClear(ref myList);
            }
        }

        public void Add(T data)
        {
            lock (LOCK_OBJ)
            {
                if (IsDisposed == true)
                    return;

                if (myList == null)
                    myList = new LinkedList<T>();

                myList.AddLast(data);
            }
        }

        public LinkedList<T> GetAll()
        {
            lock (LOCK_OBJ)
            {
                if (IsDisposed == true)
                    return null;

                // The result is null if nothing was added since the last drain. The caller owns
                // the returned list, since this object no longer references it.
                LinkedList<T> list = myList;
                myList = null;
                return list;
            }
        }

        public delegate bool CompareFunc<U>(T lhs, U rhs);


        public T Remove<U>(CompareFunc<U> func, U arg)
        {
            lock (LOCK_OBJ)
            {
                if (IsDisposed == true)
                {
                    return default(T);
                }
                if (myList == null)
                {
                    return default(T);
                }

                // Only the first element accepted by func is removed. Returning right after the
                // removal keeps the foreach from continuing over a modified list.
                foreach (T data in myList)
                {
                    if (func(data, arg) == true)
                    {
                        myList.Remove(data);
                        return data;
                    }
                }
                return default(T);
            }
        }
    }
}

/*
 * Runs work on background threads that apply an Android thread priority to themselves.
 * BasePortThread and its two subclasses each run one delegate on a dedicated thread.
 * EventQueueThread runs a fixed set of workers that share one queue and semaphore; each wake-up
 * drains the whole queue into a callback, with an optional idle-timeout call. PortThreadPool holds
 * two static pools: the SOCKET_EVENT flag routes work to the first pool and everything else to the
 * second, and each pool serves a high queue before its low queue. PortThreadPoolCaller limits how
 * many callbacks run at once and hands the backlog on in FIFO order; PortThreadPoolMultiJob fans
 * out an argument set and can wait; PortThreadPoolDynamic runs delegates one at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using Android;
using Android.OS;

namespace LansaLin
{
    internal abstract class BasePortThread : DisposableClass
    {
        /// <summary>
        /// Created in the constructor but only started by Start; cleared to null by SafeAbortThread
        /// during disposal.
        /// </summary>
        private Thread myThread;

        protected abstract void ThreadFunc();

        /// <summary>
        /// Android.OS.Process.SetThreadPriority changes the calling thread, so this has to run on
        /// the worker thread itself, which is why each ThreadFunc calls it first. Unknown enum
        /// values fall back to Lowest after D.NeverHere.
        /// </summary>
        public static void SetThreadPriority(PORT_THREAD_PRIORITY prio)
        {
            Android.OS.ThreadPriority pri = Android.OS.ThreadPriority.Lowest;
            switch (prio)
            {
                case PORT_THREAD_PRIORITY.HIGHEST: pri = Android.OS.ThreadPriority.UrgentAudio; break;
                case PORT_THREAD_PRIORITY.ABOVE_NORMAL: pri = Android.OS.ThreadPriority.Foreground; break;
                case PORT_THREAD_PRIORITY.NORMAL: pri = Android.OS.ThreadPriority.Default; break;
                case PORT_THREAD_PRIORITY.BELOW_NORMAL: pri = Android.OS.ThreadPriority.Background; break;
                case PORT_THREAD_PRIORITY.LOWEST: pri = Android.OS.ThreadPriority.Lowest; break;
                default: D.NeverHere(); pri = Android.OS.ThreadPriority.Lowest; break;
            }
            Android.OS.Process.SetThreadPriority(pri);
        }

        protected readonly PORT_THREAD_PRIORITY myPrio;
        protected BasePortThread(PORT_THREAD_PRIORITY prio, string ThreadName)
        {
            this.myPrio = prio;
            // ThreadFunc is abstract, but it only runs after Start, by which time the derived
            // constructor has stored its delegate and argument.
            this.myThread = new Thread(this.ThreadFunc);
            this.myThread.Name = ThreadName;
        }
        protected sealed override void FreeRessources() => SafeAbortThread(ref this.myThread);

        public PORT_THREAD_PRIORITY Priority { get { return this.myPrio; } }
        public bool IsAlive { get { return this.myThread.IsAlive; } }

        public void Start()
        {
            try { this.myThread.Start(); }
            catch (Exception ex)
            {
                D.Dump(D.LEVEL.CRITICAL, ex);
            }
        }

        /// <summary>
        /// Swaps the caller's reference to null before stopping, so a second call or a disposal
        /// finds nothing to abort. Exceptions from Abort are ignored. Join waits at most
        /// millisecondsTimeout ms (default 1000) and its result is not checked, so the thread may
        /// still be running on return. The outer catch makes sure the reference ends up null.
        /// </summary>
        public static void SafeAbortThread(
            ref Thread thread,
            int millisecondsTimeout = 1000)
        {
            try
            {
                if (thread != null)
                {
                    Thread th = thread;
                    thread = null;
                    try
                    {
                        th.Abort();
                    }
                    catch { }
                    th.Join(millisecondsTimeout);
                    if (!string.IsNullOrEmpty(th.Name))
                    {
                        D.Write(D.LEVEL.DEBUG_AND_CONSOLE, "Thread " + th.Name + " has been terminated");
                    }
                    th = null;
                }
            }
            catch
            {
                thread = null;
            }
        }
    }

    internal class PortThread : BasePortThread
    {
        /// <summary>
        /// Runs on the new thread after the priority has been applied there.
        /// </summary>
        private ThreadStart myThreadStart;
        public PortThread(PORT_THREAD_PRIORITY prio, string ThreadName, ThreadStart func) : base(prio, ThreadName)
        {
            myThreadStart = func;
        }
        protected override void ThreadFunc()
        {
            SetThreadPriority(this.myPrio);
            myThreadStart();
        }
    }

    internal class PortThread<T> : BasePortThread
    {
        public delegate void FunctionDelegate(T arg);

        private FunctionDelegate myThreadStart;
        /// <summary>
        /// The same argument value is passed to the single call.
        /// </summary>
        private T myArgument;

        public PortThread(PORT_THREAD_PRIORITY prio, string ThreadName, FunctionDelegate func, T arg) : base(prio, ThreadName)
        {
            myThreadStart = func;
            myArgument = arg;
        }
        protected override void ThreadFunc()
        {
            SetThreadPriority(this.myPrio);
            myThreadStart(myArgument);
        }
    }

    /// <summary>
    /// イベントキューを実行するスレッド
    /// </summary>
    internal class EventQueueThread<T> : DisposableClass
    {
        /// <summary>
        /// remain is the queue length after the item was taken, or Int32.MinValue for the
        /// idle-timeout call.
        /// </summary>
        public delegate void DelegateOnEvent(T data, int remain);

        private readonly DelegateOnEvent myCallback;
        private readonly T myDefaultValue;
        /// <summary>
        /// Infinite from the first constructor, which disables the idle-timeout callback.
        /// </summary>
        private readonly int myTimeout;
        private Thread[] myThreads;
        AutoResetEvent[] myThreadCloseEvents;
        private ConcurrentQueue<T> myQueue;
        private Semaphore mySemaphore;

        private volatile bool myIsStopped;
        /// <summary>
        /// Each worker increments this as it exits; Stop compares it with the thread count.
        /// </summary>
        private volatile int myStoppedCount;

        public EventQueueThread(
            DelegateOnEvent callback,
            int ThreadCount,
            string ThreadName = null)
        {
            this.myCallback = callback;
            this.myDefaultValue = default(T);
            this.myTimeout = Timeout.Infinite;

            Init(ThreadCount, ThreadName);
        }
        public EventQueueThread(DelegateOnEvent callback, int ThreadCount, T DefValue, int Timeout, string ThreadName = null)
        {
            this.myCallback = callback;
            this.myDefaultValue = DefValue;
            this.myTimeout = Timeout;

            Init(ThreadCount, ThreadName);
        }
        /// <summary>
        /// Without a name, one is built from the callback's target and method. Workers start
        /// immediately, but with an infinite first wait and an empty queue no callback runs until
        /// Enqueue or Stop.
        /// </summary>
        private void Init(int ThreadCount, string ThreadName)
        {
            if (ThreadName == null)
            {
                ThreadName = "EventQueueThread...";
                if (this.myCallback.Target != null)
                {
                    ThreadName += this.myCallback.Target.ToString() + ".";
                }
                if (this.myCallback.Method != null)
                {
                    ThreadName += this.myCallback.Method.Name;
                }
            }

            this.myQueue = new ConcurrentQueue<T>();
            // Starts at zero permits; each Enqueue adds one.
            this.mySemaphore = new Semaphore(0, 2147483637);
            this.myIsStopped = false;
            this.myStoppedCount = 0;

            this.myThreads = new Thread[ThreadCount];
            this.myThreadCloseEvents = new AutoResetEvent[ThreadCount];
            for (int i = 0; i < this.myThreads.Length; i++)
            {
                this.myThreadCloseEvents[i] = new AutoResetEvent(false);

                this.myThreads[i] = new Thread(this.ThreadFunc);
                // A single worker keeps the bare name; several get suffixes _1 to _N.
                this.myThreads[i].Name = ThreadName + (this.myThreads.Length == 1 ? "" : "_" + (i + 1));
                this.myThreads[i].Start(this.myThreadCloseEvents[i]);
            }
        }
        protected override void FreeRessources()
        {
            for (int i = 0; i < this.myThreads.Length; i++)
            {
                BasePortThread.SafeAbortThread(ref this.myThreads[i]);
                Utils.SafeDispose(ref this.myThreadCloseEvents[i]);
            }

            this.myThreads = null;
            this.myThreadCloseEvents = null;
            Utils.SafeDispose(ref this.mySemaphore);
        }

        // ※ 終了するまでブロックする
        public void Stop(int Timeout)
        {
            this.myIsStopped = true;

            // 全スレッドに終了を通知
            for (int i = 0; i < this.myThreadCloseEvents.Length; i++)
            {
                this.myThreadCloseEvents[i].Set();
            }

            // 全スレッドが終了するまでブロック
            DateTime NowTime = DateTime.Now;
            while (true)
            {
                int elapsed = NowTime.GetElapsedNow();
                if (elapsed >= Timeout) return;

                if (this.myStoppedCount >= this.myThreads.Length) break;

                Thread.Sleep(10);
            }

            PassQueueToCallback(); // 残余キューは返す
        }

        public void Enqueue(T data)
        {
            // Items are silently dropped once disposed or stopped.
            if (IsDisposed || myIsStopped) return;

            this.myQueue.Enqueue(data);
            // One permit per item, but a woken worker drains everything; later permits then find
            // an empty queue and the drain loop simply ends.
            this.mySemaphore.Release();
        }

        private void ThreadFunc(object obj)
        {
            _ThreadFunc((AutoResetEvent)obj);
            // Runs however _ThreadFunc ends, including when WaitAny throws.
            Interlocked.Increment(ref this.myStoppedCount);
        }
        private void _ThreadFunc(AutoResetEvent CloseEvent)
        {
            BasePortThread.SetThreadPriority(PORT_THREAD_PRIORITY.LOWEST);

            // WaitAny reports the lowest signaled index, so the close event at index 0 takes
            // precedence over pending items; the close branch still drains the queue before
            // exiting.
            WaitHandle[] wh = new WaitHandle[] { CloseEvent, mySemaphore };

            int WaHaIndex;
            // The first wait is infinite, so the timeout is armed only after a wake. Once it
            // fires, the wait goes back to infinite, giving one timeout call per burst. With
            // myTimeout 500, if nothing arrives within 500 ms of a drain, callback(default,
            // Int32.MinValue) runs once.
            int NowTimeout = Timeout.Infinite;
            while (true)
            {
                try
                {
                    WaHaIndex = WaitHandle.WaitAny(wh, NowTimeout);
                }
                catch
                {
                    break;
                }

                if (WaHaIndex == WaitHandle.WaitTimeout)
                { // タイムアウト時
                    NowTimeout = Timeout.Infinite;
                    if (this.myTimeout != Timeout.Infinite)
                    {
                        try { this.myCallback(this.myDefaultValue, Int32.MinValue); }
                        catch (Exception ex) { D.Dump(D.LEVEL.ERROR, ex); }
                    }
                }
                else
                {
                    // Any negative myTimeout is treated as infinite.
                    NowTimeout = this.myTimeout < 0 ? Timeout.Infinite : this.myTimeout;
                    bool isBreak = WaHaIndex == 0;

                    PassQueueToCallback();

                    if (isBreak)
                    {
                        break;
                    }
                }
            }

            return;
        }

        private void PassQueueToCallback()
        {
            // With more than one worker, several threads can drain at once, so callbacks may run
            // in parallel and out of enqueue order.
            while (this.myQueue.TryDequeue(out T _Item))
            {
                // After disposal, draining stops and the remaining items stay queued.
                if (IsDisposed) break;
                // remain is the queue size right after this dequeue. Other workers or producers
                // can change it at the same moment. An exception from one item is logged and the
                // rest are still handed on.
                try { this.myCallback(_Item, this.myQueue.Count); }
                catch (Exception ex) { D.Dump(D.LEVEL.ERROR, ex); }
            }
        }
    }

    internal sealed class PortThreadPool : DisposableClass
    {
        /// <summary>
        /// Holds one work item, the callback and its argument, in a pool queue.
        /// </summary>
        private class _Struct
        {
            public readonly WaitCallback function;
            public readonly object argument;
            public _Struct(WaitCallback function, object argument)
            {
                this.function = function;
                this.argument = argument;
            }
        }

        /// <summary>
        /// Number of static pools created by the static constructor.
        /// </summary>
        const int MY_NUMS = 2;

        private static PortThreadPool[] myPortThreadPool;

        private Thread[] myThreads;
        private ConcurrentQueue<_Struct> myQueueHigh;
        private ConcurrentQueue<_Struct> myQueueLow;
        private Semaphore myQueueSem;

        /// <summary>
        /// Shared by both pools: once DisposePortThreadPool sets it, neither pool accepts or runs
        /// new work.
        /// </summary>
        private static volatile bool myIsStopped;
        private static object myPortThreadPoolLock = new object();

        static PortThreadPool()
        {
            myPortThreadPool = new PortThreadPool[MY_NUMS];
            // Pool 0 serves SOCKET_EVENT work at ABOVE_NORMAL; pool 1 serves everything else at
            // LOWEST. Its requested count of 0 is raised to 2 by the constructor.
            myPortThreadPool[0] = new PortThreadPool(PORT_THREAD_PRIORITY.ABOVE_NORMAL, 2);
            myPortThreadPool[1] = new PortThreadPool(PORT_THREAD_PRIORITY.LOWEST, 0);
        }
        public static void DisposePortThreadPool()
        {
            // The lock keeps concurrent disposal calls from running interleaved.
            lock (myPortThreadPoolLock)
            {
                myIsStopped = true;

                for (int i = 0; i < myPortThreadPool.Length; i++)
                {
                    Utils.SafeDispose(ref myPortThreadPool[i]);
                }
            }
        }

        private PortThreadPool(PORT_THREAD_PRIORITY prio, byte count)
        {
            this.myQueueHigh = new ConcurrentQueue<_Struct>();
            this.myQueueLow = new ConcurrentQueue<_Struct>();
            this.myQueueSem = new Semaphore(0, Int32.MaxValue / 2);

            const byte MAXCOUNT = 2;
            // A count of 0 or 2 and above becomes 2, and a count of 1 stays 1, so each pool has
            // one or two workers.
            if (count == 0 || count >= MAXCOUNT) count = MAXCOUNT;

            this.myThreads = new Thread[count];
            for (int i = 0; i < count; i++)
            {
                this.myThreads[i] = new Thread(this.ThreadFunc);
                this.myThreads[i].Name = "PortThreadPool-" + prio + "#" + i;
                // The priority is passed as the start argument so each worker can apply it to
                // itself.
                this.myThreads[i].Start(prio);
            }
        }
        protected override void FreeRessources()
        {
            // Releases one permit per worker so any worker blocked in WaitOne wakes; with
            // myIsStopped already set by DisposePortThreadPool, it returns before the abort.
            this.myQueueSem.Release(this.myThreads.Length);

            for (int i = 0; i < this.myThreads.Length; i++)
            {
                BasePortThread.SafeAbortThread(ref this.myThreads[i]);
            }
            this.myThreads = null;
        }

        public static void Enqueue2ThreadPool(PORT_THREAD_POOL_PRIORITY prio, WaitCallback function, object argument)
        {
            if (myPortThreadPool == null) D.NeverHere();

            if ((prio & PORT_THREAD_POOL_PRIORITY.SOCKET_EVENT) != 0)
            {
                // The ?. skips a pool entry that is null.
                myPortThreadPool[0]?._Enqueue2ThreadPool(prio, function, argument);
            }
            else
            {
                myPortThreadPool[1]?._Enqueue2ThreadPool(prio, function, argument);
            }
        }
        private void _Enqueue2ThreadPool(PORT_THREAD_POOL_PRIORITY prio, WaitCallback function, object argument)
        {
            if (this.IsDisposed || myIsStopped) return;

            // Any bit in the low byte of the priority flags selects the high queue. Workers try
            // the high queue first, so high items overtake earlier low items.
            if ((prio & (PORT_THREAD_POOL_PRIORITY)0xFF) != 0)
            {
                this.myQueueHigh.Enqueue(new _Struct(function, argument));
            }
            else
            {
                this.myQueueLow.Enqueue(new _Struct(function, argument));
            }
            // One permit per enqueued item keeps the semaphore count in step with the items
            // waiting in both queues.
            this.myQueueSem.Release();
        }

        private void ThreadFunc(object obj)
        {
            BasePortThread.SetThreadPriority((PORT_THREAD_PRIORITY)obj);

            try
            {
                while (true)
                {
                    // Dispose処理やEnqueue2ThreadPoolのリリースで解除される[ ※ hnd.Close()では解除されず ! ]
                    this.myQueueSem.WaitOne();

                    if (myIsStopped) return;

                    _Struct item = null;
                    if (!this.myQueueHigh.TryDequeue(out item) && !this.myQueueLow.TryDequeue(out item))
                    {
                        D.NeverHere();
                        Thread.Sleep(10);
                        continue;
                    }

                    // A failing item is logged and the worker moves on; the outer catch ends the
                    // worker only on an exception outside an item.
                    try { item.function(item.argument); }
                    catch (Exception ex)
                    {
                        D.Dump(D.LEVEL.ERROR, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                D.Dump(D.LEVEL.ERROR, ex);
            }
        }

        #region Enqueue2ThreadPool専用

        /// <summary>
        /// Adapts a ThreadStart by passing it as the argument object to InvokeThreadStart.
        /// </summary>
        public static void Enqueue2ThreadPool(PORT_THREAD_POOL_PRIORITY prio, ThreadStart ts)
            => Enqueue2ThreadPool(prio, InvokeThreadStart, ts);
        private static void InvokeThreadStart(object obj)
        {
            ThreadStart ts = (ThreadStart)obj;
            ts();
        }

        #endregion
    }

    /// <summary>
    /// スレッドプールから順序通りに呼び出してくれるクラス
    /// </summary>
    internal class PortThreadPoolCaller<T>
    {
        public delegate void CallbackDelegate(T arg);

        private readonly PORT_THREAD_POOL_PRIORITY myPriority;
        private readonly CallbackDelegate myCallback;
        private Queue<T> myQueue;
        private readonly ushort myConcurrentMaxCount;

        private volatile int myNowCount;
        private readonly object myLockObj;

        public PortThreadPoolCaller(PORT_THREAD_POOL_PRIORITY prio, CallbackDelegate callback, ushort ConcurrentMaxCount)
        {
            this.myPriority = prio;
            this.myCallback = callback;
            this.myConcurrentMaxCount = ConcurrentMaxCount;
            this.myQueue = new Queue<T>();

            this.myLockObj = new object();
            this.myNowCount = 0;
        }

        /// <summary>
        /// The slot decision is made under the lock, but posting to the pool happens outside it.
        /// </summary>
        public void Enqueue2ThreadPool(T arg)
        {
            bool isDo = false;
            lock (this.myLockObj)
            {
                if (this.myNowCount >= this.myConcurrentMaxCount)
                {
                    this.myQueue.Enqueue(arg);
                }
                else
                {
                    this.myNowCount++;
                    isDo = true;
                }
            }

            if (isDo)
            {
                PortThreadPool.Enqueue2ThreadPool(this.myPriority, Callback, arg);
            }
        }
        /// <summary>
        /// When a call finishes with a backlog, it keeps its slot and posts the next argument
        /// instead of decrementing. Example with max 1: posting A, B and C starts A and queues B
        /// and C; A's finish posts B, B's finish posts C, and C's finish drops the count to 0.
        /// </summary>
        private void Callback(object obj)
        {
            // Callback exceptions are logged, and the finally block always passes its slot on.
            try { this.myCallback((T)obj); }
            catch (Exception ex) { D.Dump(D.LEVEL.ERROR, ex); }
            finally
            {
                bool isDo = false;
                T nextArg = default(T);

                lock (this.myLockObj)
                {
                    if (this.myQueue.Count > 0)
                    {
                        isDo = true;
                        nextArg = this.myQueue.Dequeue();
                    }
                    else
                    {
                        this.myNowCount--;
                        D.Assert(this.myNowCount >= 0);
                    }
                }

                if (isDo)
                {
                    PortThreadPool.Enqueue2ThreadPool(this.myPriority, Callback, nextArg);
                }
            }
        }
        /// <summary>
        /// Counts only waiting arguments, not ones already running.
        /// </summary>
        public int Remain
        {
            get
            {
                lock (this.myLockObj)
                {
                    return this.myQueue.Count;
                }
            }
        }
    }

    /// <summary>
    /// スレッドプールから同時に呼び出してくれるクラス
    /// </summary>
    internal static class PortThreadPoolMultiJob<T>
    {
        public delegate void MultiJobDelegate(T arg);

        public static void Enqueue2ThreadPool(PORT_THREAD_POOL_PRIORITY prio, MultiJobDelegate function, HashSet<T> arguments, bool Wait = true)
        {
            // The set is copied to an array before posting; enumeration order decides the posting
            // order.
            T[] _args = arguments.ToArray();
            Enqueue2ThreadPool(prio, function, _args, Wait);
        }
        public static void Enqueue2ThreadPool(PORT_THREAD_POOL_PRIORITY prio, MultiJobDelegate function, LinkedList<T> arguments, bool Wait = true)
        {
            T[] _args = arguments.ToArray();
            Enqueue2ThreadPool(prio, function, _args, Wait);
        }
        /// <summary>
        /// Each element is posted as its own pool item, so they may run in parallel on the pool's
        /// workers. With Wait, the caller blocks until the semaphore has been released once per
        /// element, then disposes it.
        /// </summary>
        public static void Enqueue2ThreadPool(PORT_THREAD_POOL_PRIORITY prio, MultiJobDelegate function, T[] arguments, bool Wait = true)
        {
            Semaphore sem = null;
            if (Wait)
            {
                sem = new Semaphore(0, Int32.MaxValue / 2);
            }

            // * * * * * * 並列で実行 * * * * * *
            for (int i = 0; i < arguments.Length; i++)
            {
                MultiJobStruct item = new MultiJobStruct(function, sem, arguments[i]);
                PortThreadPool.Enqueue2ThreadPool(prio, MultiJobWaitCallback, item);
            }
            // * * * * * * 並列で実行 * * * * * *

            if (Wait)
            {
                for (int i = 0; i < arguments.Length; i++)
                {
                    sem.WaitOne();
                }
                Utils.SafeDispose(ref sem);
            }
        }
        /// <summary>
        /// An exception still propagates to the pool worker, which logs it.
        /// </summary>
        private static void MultiJobWaitCallback(object obj)
        {
            MultiJobStruct item = (MultiJobStruct)obj;

            // Released even if function throws, so a waiting caller never blocks forever.
            try { item.function(item.argument); }
            finally
            {
                if (item.sem != null)
                {
                    item.sem.Release();
                }
            }
        }

        private class MultiJobStruct
        {
            public readonly MultiJobDelegate function;
            public readonly Semaphore sem;
            public readonly T argument;

            public MultiJobStruct(MultiJobDelegate function, Semaphore sem, T argument)
            {
                this.function = function;
                this.sem = sem;
                this.argument = argument;
            }
        }
    }

    /// <summary>
    /// Delegates are run through a PortThreadPoolCaller with a limit of 1, so they execute one at a
    /// time in enqueue order.
    /// </summary>
    internal class PortThreadPoolDynamic
    {
        public static Delegate MakeDelegate(Expression<Action> expr)
        {
            // Compilation happens on the enqueuing thread at enqueue time, not on the pool thread.
            return expr.Compile();
        }

        private PortThreadPoolCaller<Delegate> myCaller;

        public PortThreadPoolDynamic(PORT_THREAD_POOL_PRIORITY prio)
        {
            this.myCaller = new PortThreadPoolCaller<Delegate>(prio, CallbackFunc, 1);
        }

        public void Enqueue2ThreadPool(Expression<Action> expr)
        {
            this.myCaller.Enqueue2ThreadPool(MakeDelegate(expr));
        }
        public void Enqueue2ThreadPool(Delegate d)
        {
            this.myCaller.Enqueue2ThreadPool(d);
        }

        private void CallbackFunc(Delegate d)
        {
            // Invoked with no arguments. An exception thrown by the delegate is raised by
            // DynamicInvoke wrapped in a TargetInvocationException and logged by the caller's
            // Callback.
            d.DynamicInvoke();
        }
    }
}

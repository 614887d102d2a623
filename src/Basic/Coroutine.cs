/*
 * Runs iterator-based coroutines by hand. StartCoroutine queues an IEnumerator in one shared
 * static list, and each Update call advances every queued coroutine by at most one step. A
 * coroutine can yield a WaitCoroutine to pause for seconds, milliseconds or a number of Update
 * calls. It can also yield another IEnumerator, which then runs as a nested child until it ends
 * before the parent continues. Nothing advances between Update calls, so the host must keep
 * calling Update, and every step is timed and logged into the StringBuilder it passes in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace JalvaDor.Basic
{
    /// <summary>
    /// Singleton created in the static constructor. All state lives in _instance._itors.
    /// </summary>
    public sealed class Coroutine
    {
        static Coroutine() { _instance = new Coroutine(); }
        private static Coroutine _instance;

        private List<_IEnumeratorContainer> _itors = new List<_IEnumeratorContainer>();


        private Coroutine() { }

        /// <summary>
        /// Only queues the coroutine. Its first MoveNext happens on the next Update.
        /// </summary>
        public static void StartCoroutine(IEnumerator iCoroutine)
        {
            _instance._itors.Add(new _IEnumeratorContainer(iCoroutine));
        }
        /// <summary>
        /// Walks the list from the end, so RemoveAt(i) shifts only entries already visited. A
        /// container whose Frame returns true has run out and is dropped. logStringBuilder must not
        /// be null, since every step appends to it.
        /// </summary>
        public static void Update(StringBuilder logStringBuilder)
        {
            int itorCount = _instance._itors.Count;
            logStringBuilder.AppendLine(string.Format("Coroutine Update begin，_itors.Count: {0}", itorCount));
            string timingID = JalvaDor.Debug.Debug.StartTiming();
            for (int i = itorCount - 1; i >= 0; --i)
            {
                if (_instance._itors[i].Frame(logStringBuilder))
                {
                    _instance._itors.RemoveAt(i);
                }
            }
            double runTime = JalvaDor.Debug.Debug.GetRunTime(timingID);
            logStringBuilder.AppendLine(string.Format("Coroutine Update end，runtime: {0}", runTime));
        }

        /// <summary>
        /// Wraps one IEnumerator with its pending wait and optional child. Frame returns true only
        /// once the iterator has no more steps.
        /// </summary>
        private class _IEnumeratorContainer
        {
            private IEnumerator _itor;
            private _IEnumeratorContainer _childContainer;
            /// <summary>
            /// A millisecond wait counts while it is positive, and a frame wait counts while it is
            /// 0 or more. -1 in both means the coroutine is running.
            /// </summary>
            private bool _isWait { get { return _waitMillisecond > 0 || _waitFrame >= 0; } }
            private int _waitMillisecond = -1;
            private DateTime _waitStartTime;
            private int _waitFrame = -1;

            public _IEnumeratorContainer(IEnumerator itor)
            {
                _itor = itor;
            }

            /// <summary>
            /// Each call first ticks any wait. A frame wait counts down by one, and a time wait
            /// clears once more than the set milliseconds have passed since it began. Tracing
            /// WaitFrame(2): the next two calls take it from 2 to 1 and from 1 to 0 while still
            /// waiting, and the third takes it from 0 to -1 and resumes in that same call. So
            /// WaitFrame(n) resumes on call n + 1.
            /// </summary>
            public bool Frame(StringBuilder logStringBuilder)
            {
                logStringBuilder.AppendLine(string.Format("Frame begin, _itor type:{0}", _itor.GetType()));
                string timingID = JalvaDor.Debug.Debug.StartTiming();
                try
                {
                    if (_isWait)
                    {
                        if (_waitFrame >= 0)
                        {
                            _waitFrame--;
                        }
                        if (_waitMillisecond > 0)
                        {
                            if ((DateTime.Now - _waitStartTime).TotalMilliseconds > _waitMillisecond)
                            {
                                _waitMillisecond = -1;
                            }
                        }
                    }
                    if (_isWait)
                    {
                        return false;
                    }
                    else
                    {
                        // complete holds MoveNext's result, where true means steps remain, so the
                        // method returns its negation. While a child is still running, complete
                        // stays true and the parent reports unfinished.
                        bool complete = true;
                        if (_childContainer != null)
                        {
                            // When the child ends, the parent advances in this same call through
                            // the recursion, so finishing a child costs no extra Update.
                            if (_childContainer.Frame(logStringBuilder))
                            {
                                _childContainer = null;
                                return Frame(logStringBuilder);
                            }
                        }
                        else
                        {
                            complete = _itor.MoveNext();
                            if (complete)
                            {
                                // Any other yielded value, null included, just pauses until the
                                // next call.
                                if (_itor.Current is IEnumerator)
                                {
                                    IEnumerator child = _itor.Current as IEnumerator;
                                    _childContainer = new _IEnumeratorContainer(child);
                                }
                                else if (_itor.Current is WaitCoroutine)
                                {
                                    WaitCoroutine waitCoroutine = _itor.Current as WaitCoroutine;
                                    _AddAttributes(waitCoroutine);
                                }
                            }
                        }
                        return !complete;
                    }
                }
                catch (Exception e)
                {
                    // A coroutine that throws is logged and reported as unfinished. It stays in
                    // the list, and its MoveNext is tried again on the next Update.
                    logStringBuilder.AppendLine(string.Format("Frame Exception, Exception:{0}", e));
                    return false;
                }
                finally
                {
                    double runTime = JalvaDor.Debug.Debug.GetRunTime(timingID);
                    logStringBuilder.AppendLine(string.Format("Frame end, runtime:{0}", runTime));
                }

            }

            /// <summary>
            /// Seconds become milliseconds, so WaitSecond(3) waits just over 3000 ms. A style
            /// matching no case sets no wait. A time value of 0 or less leaves _waitMillisecond not
            /// positive, so it does not pause beyond the current step.
            /// </summary>
            private void _AddAttributes(WaitCoroutine wc)
            {
                switch (wc.style)
                {
                    case WaitCoroutine.STYLE_SECOND:
                        _waitMillisecond = wc.value * 1000;
                        _waitStartTime = DateTime.Now;
                        break;
                    case WaitCoroutine.STYLE_MILLISECOND:
                        _waitMillisecond = wc.value;
                        _waitStartTime = DateTime.Now;
                        break;
                    case WaitCoroutine.STYLE_FRAME:
                        _waitFrame = wc.value;
                        break;
                }
            }

            private void _AddChild(IEnumerator _itor)
            {
                _childContainer = new _IEnumeratorContainer(_itor);
            }

        }
    }
    /// <summary>
    /// Base for yield values: style picks one of the STYLE_ constants, and value is the amount in
    /// that unit.
    /// </summary>
    public abstract class WaitCoroutine
    {
        public const int STYLE_SECOND = 0;
        public const int STYLE_MILLISECOND = 1;
        public const int STYLE_FRAME = 2;

        public int style { get; set; }
        public int value { get; set; }

        protected WaitCoroutine() { }
    }

    public class WaitSecond : WaitCoroutine
    {
        public WaitSecond(int second)
        {
            style = STYLE_SECOND;
            value = second;
        }
    }

    public class WaitMillisecond : WaitCoroutine
    {
        public WaitMillisecond(int millisecond)
        {
            style = STYLE_MILLISECOND;
            value = millisecond;
        }
    }

    public class WaitFrame : WaitCoroutine
    {
        public WaitFrame(int frame)
        {
            style = STYLE_FRAME;
            value = frame;
        }
    }
}

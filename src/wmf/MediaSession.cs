using System;
using System.Diagnostics;
using MediaFoundation;

namespace ALVIREL.MIDETEC.CrsVideo.Internal.wmf
{
    /// <summary>
    /// Wraps an IMFMediaSession and turns its asynchronous events into blocking calls: SetTopology,
    /// Start, Wait and Close each return only after the matching session event arrives, or throw if
    /// an error is reported first.
    /// </summary>
    public class MediaSession : System.IDisposable
    {
        public MediaSession()
        {
            m_mutex = new object();
            m_syncMutex = new object();
            
            // create the media session
            // Passing null attributes creates the session with default settings.
            COM.Check(MFExtern.MFCreateMediaSession(null, out m_mediaSession));

            // create our event handler and hook it up to the media session
            m_eventHandler = new MediaSessionEvents(this);
            m_eventHandler.EventRaised += EventHandler_EventRaised;
            m_eventHandler.ErrorRaised += EventHandler_ErrorRaised;
            // Starts the event loop; MediaSessionEvents re-arms BeginGetEvent after every event
            // until MESessionClosed.
            COM.Check(m_mediaSession.BeginGetEvent(m_eventHandler, null));
        }

        public IMFMediaSession Session
        {
            get { return m_mediaSession; }
        }

        public void Dispose()
        {
            // Close must finish before Shutdown, because it waits for MESessionClosed, which only
            // arrives while the session is still alive.
            Close();
            
            m_mediaSession?.Shutdown();
            COM.Release(ref m_mediaSession);
        }

        /// <summary>
        /// Blocks until topology status reaches Ready, so Start must not be called before this
        /// returns.
        /// </summary>
        public void SetTopology(MediaSessionTopology topology)
        {
            // m_syncMutex is held from the action until the wait begins, so the notification
            // cannot arrive before the wait and be lost; the same holds for Start and Close.
            lock (m_syncMutex)
            {
                // set topology
                topology.SetTopology(m_mediaSession);

                // wait until the session is ready
                WaitForSync(SyncEvent.Ready);
            }
        }

        public void Start()
        {
            lock (m_syncMutex)
            {
                // start
                m_mediaSession.Start();

                // wait until started
                WaitForSync(SyncEvent.Started);
            }
        }

        /// <summary>
        /// Blocks until MEEndOfPresentation, which arrives once the sources run out.
        /// </summary>
        public void Wait()
        {
            // wait until ended
            WaitForSync(SyncEvent.Done);
        }

        public void Close()
        {
            // Only closes after MESessionStarted has set m_isRunning, so closing a session that
            // never started, or one already stopped by an error, returns at once.
            if (m_isRunning)
            {
                lock (m_syncMutex)
                {
                    // close
                    m_mediaSession.Close();

                    // wait until closed
                    WaitForSync(SyncEvent.Closed);
                }
            }
        }

        #region Private Implementation

        // media session event handler

        private void EventHandler_EventRaised(object sender, MediaSessionEvent e)
        {
            Debug.WriteLine("session: OnEvent - " + e.Type.ToString());

            switch (e.Type)
            {
                case MediaEventType.MESessionTopologyStatus:
                {
                    int status;
                    COM.Check(e.Event.GetUINT32(MFAttributesClsid.MF_EVENT_TOPOLOGY_STATUS, out status));

                    Debug.WriteLine("\tstatus = " + ((MFTopoStatus)status).ToString());

                    // Topology status events are also raised for intermediate states; only Ready
                    // releases the waiter.
                    if (status == (int)MFTopoStatus.Ready)
                    {
                        OnReady();
                    }
                    break;
                }
                case MediaEventType.MESessionStarted:
                {
                    OnStarted();
                    break;
                }
                case MediaEventType.MESessionClosed:
                {
                    OnClosed();
                    break;
                }
                case MediaEventType.MEEndOfPresentation:
                {
                    OnDone();
                    break;
                }
            }
        }

        private void EventHandler_ErrorRaised(object sender, MediaSessionEventError e)
        {
            OnError(e.Msg);
        }

        // session state

        private void OnError(string message)
        {
            // State changes run on the thread pool so the Media Foundation callback thread, which
            // holds the callback's lock, is never blocked behind m_syncMutex.
            System.Threading.Tasks.Task.Run(() =>
            {
                Debug.WriteLine("session: OnError - " + message);

                lock (m_mutex)
                {
                    m_isRunning = false;

                    // The error is stored before CancelSync wakes the waiter, so WaitForSync sees
                    // it and throws.
                    m_error = new Exception(message);

                    CancelSync();
                }
            });
        }

        private void OnReady()
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                Debug.WriteLine("session: OnReady");

                NotifySync(SyncEvent.Ready);
            });
        }

        private void OnStarted()
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                Debug.WriteLine("session: OnStarted");

                m_isRunning = true;

                NotifySync(SyncEvent.Started);

            });
        }

        private void OnClosed()
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                Debug.WriteLine("session: OnClosed");

                m_isRunning = false;

                NotifySync(SyncEvent.Closed);
            });
        }

        private void OnDone()
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                Debug.WriteLine("session: OnDone");

                NotifySync(SyncEvent.Done);
            });
        }
        // synchronization

        private enum SyncEvent
        {
            Ready,
            Started,
            Done,
            Closed,
        }
        
        /// <summary>
        /// Only one wait can be pending at a time; a second caller overwrites m_syncEvent. The
        /// session actions hold m_syncMutex until their wait begins, and every notification is
        /// remembered in m_reached and an error in m_error, so one that arrives before its wait,
        /// such as the end of presentation before Wait, ends that wait at once.
        /// </summary>
        private void WaitForSync(SyncEvent syncEvent)
        {
            lock (m_syncMutex)
            {
                // save sync state
                m_syncEvent = syncEvent;

                // wait until notified (set to null)
                while (m_syncEvent == syncEvent && !m_reached.Contains(syncEvent) && m_error == null)
                {
                    System.Threading.Monitor.Wait(m_syncMutex);
                }

                // if we received an error while waiting
                //  then throw it
                if (m_error != null)
                {
                    throw m_error;
                }
            }
        }

        private void NotifySync(SyncEvent syncEvent)
        {
            lock (m_syncMutex)
            {
                m_reached.Add(syncEvent);

                // flush sync state
                if (m_syncEvent == syncEvent)
                {
                    // Clearing the field is the signal the waiter's loop checks, and it also
                    // guards against spurious wakeups.
                    m_syncEvent = null;
                    System.Threading.Monitor.PulseAll(m_syncMutex);
                }
            }
        }

        /// <summary>
        /// Wakes any waiter no matter which event it expects; used on error so nothing blocks
        /// forever.
        /// </summary>
        private void CancelSync()
        {
            lock (m_syncMutex)
            {
                // flush sync state
                m_syncEvent = null;
                System.Threading.Monitor.PulseAll(m_syncMutex);
            }
        }
    
        private object m_mutex;

        private object m_syncMutex;
        private SyncEvent? m_syncEvent;
        private readonly System.Collections.Generic.HashSet<SyncEvent> m_reached = new System.Collections.Generic.HashSet<SyncEvent>();
        private Exception m_error;

        private MediaSessionEvents m_eventHandler;
        private IMFMediaSession m_mediaSession;

        private bool m_isRunning;

        #endregion
    }

    /// <summary>
    /// IMFAsyncCallback that pulls one session event per call and raises it as a managed event.
    /// </summary>
    internal class MediaSessionEvents : IMFAsyncCallback
    {
        private readonly MediaSession m_session;

        public MediaSessionEvents(MediaSession session)
        {
            m_session = session;
        }

        public event EventHandler<MediaSessionEvent> EventRaised;
        public event EventHandler<MediaSessionEventError> ErrorRaised;

        public HResult GetParameters(out MFASync pdwFlags, out MFAsyncCallbackQueue pdwQueue)
        {
            pdwFlags = MFASync.FastIOProcessingCallback;
            pdwQueue = MFAsyncCallbackQueue.Standard;
            return HResult.S_OK;
        }

        public HResult Invoke(IMFAsyncResult pAsyncResult)
        {
            HResult hr = HResult.S_OK;
            IMFMediaEvent ev = null;
            MediaEventType eventType = MediaEventType.MEUnknown;

            lock (this)
            {
                try
                {
                    // Get the event from the event queue.
                    COM.Check(m_session.Session.EndGetEvent(pAsyncResult, out ev));

                    // Get the event type.
                    COM.Check(ev.GetType(out eventType));

                    // Get the event status. If the operation that triggered the event
                    //  did not succeed then the status will indicate failure.
                    HResult status;  // Event status

                    COM.Check(ev.GetStatus(out status));

                    // check the operation status
                    if (status != HResult.S_OK)
                    {
                        // A failed operation status is reported as an error instead of being
                        // raised as a normal event.
                        ErrorRaised?.Invoke(this, new MediaSessionEventError(status));

                    }
                    else
                    {
                        // The event object is released in the finally block below, so handlers
                        // must read it synchronously and not keep it.
                        EventRaised?.Invoke(this, new MediaSessionEvent(ev, eventType));
                    }
                }
                catch (Exception e)
                {
                    ErrorRaised?.Invoke(this, new MediaSessionEventError(e));
                }
                finally
                {
                    // continue processing events
                    if (eventType != MediaEventType.MESessionClosed)
                    {
                        // Get the event from the event queue.
                        hr = m_session.Session.BeginGetEvent(this, null);
                    }

                    // release the event
                    COM.Release(ref ev);
                }
            }

            return hr;

        }
    }

    internal class MediaSessionEvent : EventArgs
    {
        public MediaSessionEvent()
        {
        }

        public MediaSessionEvent(IMFMediaEvent ev, MediaEventType type)
        {
            Event = ev;
            Type = type;
        }

        public IMFMediaEvent Event { get; set; }

        public MediaEventType Type { get; set; }
    }

    internal class MediaSessionEventError : EventArgs
    {
        public MediaSessionEventError()
        {
        }

        public MediaSessionEventError(HResult hr)
        {
            Msg = "Error: " + hr.ToString();
        }

        public MediaSessionEventError(Exception e)
        {
            Msg = e.Message;
            Ex = e;
        }

        public string Msg { get; set; }

        public Exception Ex { get; set; }
    }
}

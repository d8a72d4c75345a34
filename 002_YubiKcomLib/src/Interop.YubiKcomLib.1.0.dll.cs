/*
 * Wraps a COM component for configuring YubiKeys so that .NET code can call its ykClear method and
 * subscribe to its key-inserted and key-removed events. Subscribing to either event makes the
 * event provider look up the component's connection point once. It then advises a new sink helper
 * for each handler. The component calls the sink's ykInserted or ykRemoved through the dispatch
 * interface, and the sink forwards the call to its stored delegate. Unsubscribing unadvises that
 * one sink by its cookie, and the last removal or a Dispose releases the connection point.
 */
namespace YubiKcomLib
{
    /// <summary>
    /// Receives calls from the COM event source for one subscription. The provider sets only one of
    /// the two delegates per instance and leaves the other null, so the event the sink was not
    /// created for is ignored.
    /// </summary>
    [global::System.Runtime.InteropServices.TypeLibType(global::System.Runtime.InteropServices.TypeLibTypeFlags.FHidden)]
    [global::System.Runtime.InteropServices.ClassInterface(global::System.Runtime.InteropServices.ClassInterfaceType.None)]
    public sealed class _IYubiKeyConfigEvents_SinkHelper : _IYubiKeyConfigEvents
    {
        #region _IYubiKeyConfigEvents Members
    
        public void ykInserted()
        {
            // The field is read once into a local, so the null check and the call use the same
            // value even if the field changes in between.
            _IYubiKeyConfigEvents_ykInsertedEventHandler handler = m_ykInsertedDelegate;
            if (handler != null)
            {
                handler();
            }
        }
    
        /// <summary>
        /// Same pattern for the removal event; a sink created for ykInserted has no delegate here
        /// and does nothing.
        /// </summary>
        public void ykRemoved()
        {
            _IYubiKeyConfigEvents_ykRemovedEventHandler handler = m_ykRemovedDelegate;
            if (handler != null)
            {
                handler();
            }
        }
        
        /// <summary>
        /// Public so the provider can fill one of them after Advise; the provider never sets both
        /// on the same sink.
        /// </summary>
        public _IYubiKeyConfigEvents_ykInsertedEventHandler m_ykInsertedDelegate;
        public _IYubiKeyConfigEvents_ykRemovedEventHandler m_ykRemovedDelegate;
        
        #endregion
    
        internal _IYubiKeyConfigEvents_SinkHelper() 
        {
            m_dwCookie = 0;
            m_ykInsertedDelegate = null;
            m_ykRemovedDelegate = null;
        }
        
        /// <summary>
        /// Cookie returned by IConnectionPoint.Advise for this sink. Unadvise needs exactly this
        /// value to end the connection, so it is kept until the sink is removed or Finalize runs.
        /// </summary>
        public int m_dwCookie;
    }
    
    internal sealed partial class _IYubiKeyConfigEvents_EventProvider : _IYubiKeyConfigEvents_Event, global::System.IDisposable
    {
        #region _IYubiKeyConfigEvents_Event Members
    
        /// <summary>
        /// Runs when a handler is attached to ykInserted. Each call advises a separate sink, so
        /// attaching the same handler twice makes two connections and the handler runs twice per
        /// event.
        /// </summary>
        public void add_ykInserted(_IYubiKeyConfigEvents_ykInsertedEventHandler value)
        {
            // Locking on this serializes subscribe, unsubscribe and Finalize, which all read and
            // replace the connection point and the list.
            lock (this)
            {
                // The connection point and the list are created together and nulled together after
                // the last removal, so this check also covers the list.
                if (m_ConnectionPoint == null)
                    Init();
    
                _IYubiKeyConfigEvents_SinkHelper sinkHelper;
                sinkHelper = new _IYubiKeyConfigEvents_SinkHelper();
                int dw;
                // If Advise throws, the sink is never added to the list and the subscription does
                // not exist.
                m_ConnectionPoint.Advise(sinkHelper, out dw);
                sinkHelper.m_dwCookie = dw;
                sinkHelper.m_ykInsertedDelegate = value;
                m_aEventSinkHelpers.Add(sinkHelper);
            }
        }
        
        /// <summary>
        /// Removes only the first sink whose inserted delegate equals value, using delegate
        /// equality (same target and method). A handler that was never added leaves everything
        /// unchanged.
        /// </summary>
        public void remove_ykInserted(_IYubiKeyConfigEvents_ykInsertedEventHandler value)
        {
            lock (this)
            {
                // Null before the first subscription or after the last one was removed, so there
                // is nothing to unsubscribe.
                if (m_aEventSinkHelpers == null)
                    return;
    
                int index = 0;
                // count is taken before any removal. The loop always breaks right after RemoveAt,
                // so this stale count is never used to index the shortened list.
                int count = m_aEventSinkHelpers.Count;
                while (index < count)
                {
                    _IYubiKeyConfigEvents_SinkHelper sinkHelper = (_IYubiKeyConfigEvents_SinkHelper) m_aEventSinkHelpers[index];
                    // Sinks created for ykRemoved have a null inserted delegate and are skipped
                    // here.
                    if (sinkHelper.m_ykInsertedDelegate != null && sinkHelper.m_ykInsertedDelegate.Equals(value))
                    {
                        m_aEventSinkHelpers.RemoveAt(index);
                        m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
                        // count == 1 means the removed sink was the only one of either kind, for
                        // example one ykInserted handler and no ykRemoved handler. The point is
                        // then released and both fields are nulled, so the next add calls Init
                        // again. With a ykRemoved handler still subscribed, count is 2 and the
                        // point stays.
                        if (count == 1)
                        {
                            global::System.Runtime.InteropServices.Marshal.ReleaseComObject(m_ConnectionPoint);
                            m_ConnectionPoint = null;
                            m_aEventSinkHelpers = null;
                            break;
                        }
                        else
                            break;
                    }
                    ++index;
                }
            }
        }
        
        /// <summary>
        /// Mirror of add_ykInserted for the removal event. It shares the same connection point and
        /// sink list, so inserted and removed subscriptions count together.
        /// </summary>
        public void add_ykRemoved(_IYubiKeyConfigEvents_ykRemovedEventHandler value)
        {
            lock (this)
            {
                if (m_ConnectionPoint == null)
                    Init();
    
                _IYubiKeyConfigEvents_SinkHelper sinkHelper;
                sinkHelper = new _IYubiKeyConfigEvents_SinkHelper();
                int dw;
                m_ConnectionPoint.Advise(sinkHelper, out dw);
                sinkHelper.m_dwCookie = dw;
                sinkHelper.m_ykRemovedDelegate = value;
                m_aEventSinkHelpers.Add(sinkHelper);
            }
        }
        
        /// <summary>
        /// Mirror of remove_ykInserted, matching on the removed delegate instead.
        /// </summary>
        public void remove_ykRemoved(_IYubiKeyConfigEvents_ykRemovedEventHandler value)
        {
            lock (this)
            {
                if (m_aEventSinkHelpers == null)
                    return;
    
                int index = 0;
                int count = m_aEventSinkHelpers.Count;
                while (index < count)
                {
                    _IYubiKeyConfigEvents_SinkHelper sinkHelper = (_IYubiKeyConfigEvents_SinkHelper) m_aEventSinkHelpers[index];
                    if (sinkHelper.m_ykRemovedDelegate != null && sinkHelper.m_ykRemovedDelegate.Equals(value))
                    {
                        m_aEventSinkHelpers.RemoveAt(index);
                        m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
                        if (count == 1)
                        {
                            global::System.Runtime.InteropServices.Marshal.ReleaseComObject(m_ConnectionPoint);
                            m_ConnectionPoint = null;
                            m_aEventSinkHelpers = null;
                            break;
                        }
                        else
                            break;
                    }
                    ++index;
                }
            }
        }
    
        #endregion
    
        /// <summary>
        /// Looks up the connection point for the event interface and starts an empty sink list.
        /// Callers run it under the lock, and only while the point is null.
        /// </summary>
        private void Init()
        {
            global::System.Runtime.InteropServices.ComTypes.IConnectionPoint point = null;
            global::System.Guid g = new global::System.Guid(new byte[] {
            232,
            159,
            119,
            100,
            137,
            105,
            103,
            72,
            155,
            129,
            202,
            226,
            42,
            53,
            161,
            91});
            m_ConnectionPointContainer.FindConnectionPoint(ref g, out point);
            m_ConnectionPoint = (global::System.Runtime.InteropServices.ComTypes.IConnectionPoint) point;
            // The list is created only here, so it is non-null exactly while the connection point
            // is non-null.
            m_aEventSinkHelpers = new global::System.Collections.ArrayList();
        }
        
        /// <summary>
        /// The container is the COM object whose events are exposed. The cast throws
        /// InvalidCastException if it does not implement IConnectionPointContainer. Nothing is
        /// connected until the first add.
        /// </summary>
        public _IYubiKeyConfigEvents_EventProvider(object container)
        {
            m_ConnectionPointContainer = (global::System.Runtime.InteropServices.ComTypes.IConnectionPointContainer) container;
        }
        
        /// <summary>
        /// Unadvises all sinks and releases the connection point through Finalize, then calls
        /// GC.SuppressFinalize on this object.
        /// </summary>
        public void Dispose()
        {
            Finalize();
            global::System.GC.SuppressFinalize(this);
        }
        
        private global::System.Runtime.InteropServices.ComTypes.IConnectionPointContainer m_ConnectionPointContainer;
        /// <summary>
        /// Holds the sink helpers for both events in subscription order. It is an untyped
        /// ArrayList, so entries are cast back when read.
        /// </summary>
        private global::System.Collections.ArrayList m_aEventSinkHelpers;
        private global::System.Runtime.InteropServices.ComTypes.IConnectionPoint m_ConnectionPoint;
    }
    
    /// <summary>
    /// Dispatch interface of the component; ykClear is reached through DispId 10.
    /// </summary>
    [global::System.Runtime.InteropServices.TypeLibType(global::System.Runtime.InteropServices.TypeLibTypeFlags.FDual | global::System.Runtime.InteropServices.TypeLibTypeFlags.FNonExtensible | global::System.Runtime.InteropServices.TypeLibTypeFlags.FDispatchable)]
    [global::System.Runtime.InteropServices.Guid("04D0D046-9531-4A2F-A870-43FC656C7223")]
    [global::System.Runtime.InteropServices.ComImport]
    public interface IYubiKeyConfig
    {
        [global::System.Runtime.InteropServices.DispId(10)]
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType=global::System.Runtime.CompilerServices.MethodCodeType.Runtime)]
        void ykClear();
    }
    
    /// <summary>
    /// The runtime creates the COM object behind this class. ComSourceInterfaces names
    /// _IYubiKeyConfigEvents as the interface whose events it raises. The extern method has no .NET
    /// body, so calls go to the COM object.
    /// </summary>
    [global::System.Runtime.InteropServices.TypeLibType(global::System.Runtime.InteropServices.TypeLibTypeFlags.FCanCreate)]
    [global::System.Runtime.InteropServices.Guid("0840D787-A0FB-4039-A05E-89B98F99674D")]
    [global::System.Runtime.InteropServices.ComSourceInterfaces("YubiKcomLib._IYubiKeyConfigEvents\0\0")]
    [global::System.Runtime.InteropServices.ClassInterface(global::System.Runtime.InteropServices.ClassInterfaceType.None)]
    [global::System.Runtime.InteropServices.ComImport]
    public class YubiKeyConfigClass : IYubiKeyConfig, YubiKeyConfig, _IYubiKeyConfigEvents_Event
    {
        [global::System.Runtime.InteropServices.DispId(10)]
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType=global::System.Runtime.CompilerServices.MethodCodeType.Runtime)]
        public virtual extern void ykClear();
    }
    
    /// <summary>
    /// Source interface that the component calls on each advised sink. It is IDispatch-only, so the
    /// DispIds 1 and 2 below decide which sink method runs.
    /// </summary>
    [global::System.Runtime.InteropServices.TypeLibType(global::System.Runtime.InteropServices.TypeLibTypeFlags.FDispatchable)]
    [global::System.Runtime.InteropServices.Guid("64779FE8-6989-4867-9B81-CAE22A35A15B")]
    [global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    [global::System.Runtime.InteropServices.ComImport]
    public interface _IYubiKeyConfigEvents
    {
        [global::System.Runtime.InteropServices.DispId(1)]
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType=global::System.Runtime.CompilerServices.MethodCodeType.Runtime)]
        void ykInserted();
        [global::System.Runtime.InteropServices.DispId(2)]
        [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.InternalCall, MethodCodeType=global::System.Runtime.CompilerServices.MethodCodeType.Runtime)]
        void ykRemoved();
    }
    
    /// <summary>
    /// The handler types take no arguments, so a subscriber learns only that a key was inserted or
    /// removed, not which one.
    /// </summary>
    [global::System.Runtime.InteropServices.ComVisible(false)]
    public delegate void _IYubiKeyConfigEvents_ykInsertedEventHandler();
    
    [global::System.Runtime.InteropServices.ComVisible(false)]
    public delegate void _IYubiKeyConfigEvents_ykRemovedEventHandler();
    
    /// <summary>
    /// Values run from 0 to 17 in declaration order, the same as ykFLAG, so the two enums convert
    /// by casting. They are sequential numbers, not bit masks: ykFLAG_APPEND_TAB1 (1) |
    /// ykFLAG_APPEND_TAB2 (2) gives 3, which is ykFLAG_APPEND_DELAY1.
    /// </summary>
    public enum tagykFLAG
    {
        ykFLAG_TAB_FIRST,
        ykFLAG_APPEND_TAB1,
        ykFLAG_APPEND_TAB2,
        ykFLAG_APPEND_DELAY1,
        ykFLAG_APPEND_DELAY2,
        ykFLAG_APPEND_CR,
        ykFLAG_SEND_REF,
        ykFLAG_TICKET_FIRST,
        ykFLAG_PACING_10MS,
        ykFLAG_PACING_20MS,
        ykFLAG_ALLOW_HIDTRIG,
        ykFLAG_STATIC_TICKET,
        ykFLAG_SHORT_TICKET,
        ykFLAG_STRONG_PW1,
        ykFLAG_STRONG_PW2,
        ykFLAG_MAN_UPDATE,
        ykFLAG_PROTECT_CFG2,
        ykFLAG_SECOND_CONFIG,
    }
    
    /// <summary>
    /// Same values as ykRETCODE: ykOK is 0, and the errors are 1 to 5.
    /// </summary>
    public enum tagykRETCODE
    {
        ykOK,
        ykNO_DEVICE,
        ykMORE_THAN_ONE,
        ykREAD_ONLY,
        ykREAD_ERROR,
        ykWRITE_ERROR,
    }
    
    public enum tagykSIZES
    {
        /// <summary>
        /// ykID_MAX_SIZE and ykKEY_SIZE share the value 16, so a value of 16 compares equal to
        /// either name.
        /// </summary>
        ykID_MAX_SIZE = 16, // 0x00000010
        ykUID_SIZE = 6,
        ykKEY_SIZE = 16, // 0x00000010
    }
    
    /// <summary>
    /// Explicitly numbered twin of tagykFLAG; the same sequential, non-bitwise rule applies.
    /// </summary>
    public enum ykFLAG
    {
        ykFLAG_TAB_FIRST = 0,
        ykFLAG_APPEND_TAB1 = 1,
        ykFLAG_APPEND_TAB2 = 2,
        ykFLAG_APPEND_DELAY1 = 3,
        ykFLAG_APPEND_DELAY2 = 4,
        ykFLAG_APPEND_CR = 5,
        ykFLAG_SEND_REF = 6,
        ykFLAG_TICKET_FIRST = 7,
        ykFLAG_PACING_10MS = 8,
        ykFLAG_PACING_20MS = 9,
        ykFLAG_ALLOW_HIDTRIG = 10, // 0x0000000A
        ykFLAG_STATIC_TICKET = 11, // 0x0000000B
        ykFLAG_SHORT_TICKET = 12, // 0x0000000C
        ykFLAG_STRONG_PW1 = 13, // 0x0000000D
        ykFLAG_STRONG_PW2 = 14, // 0x0000000E
        ykFLAG_MAN_UPDATE = 15, // 0x0000000F
        ykFLAG_PROTECT_CFG2 = 16, // 0x00000010
        ykFLAG_SECOND_CONFIG = 17, // 0x00000011
    }
    
    /// <summary>
    /// Twin of tagykRETCODE with identical values, so a code compares equal after a cast between
    /// them.
    /// </summary>
    public enum ykRETCODE
    {
        ykOK,
        ykNO_DEVICE,
        ykMORE_THAN_ONE,
        ykREAD_ONLY,
        ykREAD_ERROR,
        ykWRITE_ERROR,
    }
    
    /// <summary>
    /// Twin of tagykSIZES: 16, 6 and 16 again.
    /// </summary>
    public enum ykSIZES
    {
        ykID_MAX_SIZE = 16, // 0x00000010
        ykUID_SIZE = 6,
        ykKEY_SIZE = 16, // 0x00000010
    }
    
    /// <summary>
    /// The events interface of the coclass. It declares no members here: the provider below
    /// exposes its add_/remove_ methods directly, which C# cannot use to implement events.
    /// </summary>
    [global::System.Runtime.InteropServices.ComEventInterface(typeof(_IYubiKeyConfigEvents), typeof(_IYubiKeyConfigEvents_EventProvider))]
    [global::System.Runtime.InteropServices.TypeLibType(global::System.Runtime.InteropServices.TypeLibTypeFlags.FHidden)]
    [global::System.Runtime.InteropServices.ComVisible(false)]
    public interface _IYubiKeyConfigEvents_Event
    {
    }
    
    /// <summary>
    /// The coclass interface: what "new YubiKeyConfig()" creates is a YubiKeyConfigClass.
    /// </summary>
    [global::System.Runtime.InteropServices.Guid("04D0D046-9531-4A2F-A870-43FC656C7223")]
    [global::System.Runtime.InteropServices.CoClass(typeof(YubiKeyConfigClass))]
    [global::System.Runtime.InteropServices.ComImport]
    public interface YubiKeyConfig : IYubiKeyConfig, _IYubiKeyConfigEvents_Event
    {
    }
    
    internal sealed partial class _IYubiKeyConfigEvents_EventProvider
    {
        /// <summary>
        /// Ends every connection still advised and releases the connection point; Dispose calls it.
        /// </summary>
        public void Finalize()
        {
            // Uses the same lock as subscribe and unsubscribe, so no handler can be added while
            // connections are being torn down.
            lock (this)
            {
                // Returns at once if the point was never initialized or is already released, so a
                // second Dispose does nothing.
                if (m_ConnectionPoint == null)
                    return;
                // Every sink of both events is unadvised with its own cookie before the shared
                // connection point is released.
                foreach (_IYubiKeyConfigEvents_SinkHelper sinkHelper in m_aEventSinkHelpers)
                    m_ConnectionPoint.Unadvise(sinkHelper.m_dwCookie);
                global::System.Runtime.InteropServices.Marshal.ReleaseComObject(m_ConnectionPoint);
                m_ConnectionPoint = null;
                // After this, a later add calls Init and starts again with a new connection point.
                m_aEventSinkHelpers = null;
            }
        }
    }
}

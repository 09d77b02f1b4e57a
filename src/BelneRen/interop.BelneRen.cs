/*
 * Declares a dispatch-only COM event interface with three notifications, plus a sink class that
 * implements it so incoming COM calls reach managed delegates. Each sink method checks its own
 * delegate field and calls it only when the field is set; otherwise the notification is silently
 * dropped.
 */
namespace BelneRen {
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Events arrive through IDispatch, so the DispId values, not member order, decide which method
    /// receives each call.
    /// </summary>
    [ComImport()]
    [Guid("925C24DC-0C0B-4AE7-98F5-18252822C89C")]
    [TypeLibType(TypeLibTypeFlags.FDispatchable)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _IDallarixCtrlEvents {
        
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1)]
        void OnOfferNotFound(
                        [In()] int reason);
        
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2)]
        void OnOfferChanged();
        
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(3)]
        void OnOfferClicked();
    }

    [ComVisible(false)]
    public delegate void _IDallarixCtrlEvents_OnOfferNotFoundEventHandler([In()] int reason);

    [ComVisible(false)]
    public delegate void _IDallarixCtrlEvents_OnOfferChangedEventHandler();

    [ComVisible(false)]
    public delegate void _IDallarixCtrlEvents_OnOfferClickedEventHandler();

    [ClassInterface(ClassInterfaceType.None)]
    [TypeLibType(TypeLibTypeFlags.FHidden)]
    public sealed class _IDallarixCtrlEvents_SinkHelper : _IDallarixCtrlEvents {
        
        /// <summary>
        /// The constructor sets this to zero, and nothing in this class reads or changes it.
        /// </summary>
        public int m_dwCookie;
        
        public _IDallarixCtrlEvents_OnOfferNotFoundEventHandler m_OnOfferNotFoundDelegate;
        
        public _IDallarixCtrlEvents_OnOfferChangedEventHandler m_OnOfferChangedDelegate;
        
        public _IDallarixCtrlEvents_OnOfferClickedEventHandler m_OnOfferClickedDelegate;

        /// <summary>
        /// Because the constructor is internal, only code in this assembly can create a sink, and
        /// every handler starts unset.
        /// </summary>
        internal _IDallarixCtrlEvents_SinkHelper() {
            this.m_dwCookie = 0;
            this.m_OnOfferNotFoundDelegate = null;
            this.m_OnOfferChangedDelegate = null;
            this.m_OnOfferClickedDelegate = null;
        }
        
        /// <summary>
        /// The reason value is passed to the handler unchanged.
        /// </summary>
        public void OnOfferNotFound(int reason) {
            if ((this.m_OnOfferNotFoundDelegate != null)) {
                this.m_OnOfferNotFoundDelegate(reason);
            }
        }
        
        public void OnOfferChanged() {
            if ((this.m_OnOfferChangedDelegate != null)) {
                this.m_OnOfferChangedDelegate();
            }
        }
        
        public void OnOfferClicked() {
            if ((this.m_OnOfferClickedDelegate != null)) {
                this.m_OnOfferClickedDelegate();
            }
        }
    }
}

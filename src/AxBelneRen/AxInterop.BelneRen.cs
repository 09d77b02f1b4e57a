/*
 * Hosts a COM ActiveX control inside a Windows Forms AxHost so it can sit on a form, and exposes
 * the control's two properties and three events as .NET members. AttachInterfaces stores the
 * control's typed COM interface in ocx. CreateSink then registers a sink object with the control's
 * connection point. When the control fires an event, COM calls the sink, which calls the matching
 * Raise method on the wrapper, which invokes whatever delegates are subscribed. DetachSink undoes
 * the registration through the stored cookie.
 */
namespace AxBelneRen {
    using System;
    using System.ComponentModel;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using System.Windows.Forms.Design;
    using System.Runtime.CompilerServices;
    
    
    /// <summary>
    /// DefaultEvent makes the designer generate an OnOfferNotFound handler when the control is
    /// double-clicked; the Clsid attribute and the constructor argument carry the same identifier.
    /// </summary>
    [System.ComponentModel.DefaultEvent("OnOfferNotFound")]
    [System.ComponentModel.DesignTimeVisible(true)]
    [System.ComponentModel.ToolboxItem(true)]
    [System.Windows.Forms.AxHost.Clsid("{c4a743de-eaac-4cd0-9bf6-378e8141868b}")]
    public class AxDallarixCtrl : System.Windows.Forms.AxHost {
        
        /// <summary>
        /// Null until AttachInterfaces succeeds; every property accessor checks it before
        /// forwarding.
        /// </summary>
        private BelneRen.IDallarixCtrl ocx;
        
        /// <summary>
        /// The sink COM calls back into, held here for as long as the connection exists.
        /// </summary>
        private AxDallarixCtrlEventMulticaster eventMulticaster;
        
        /// <summary>
        /// Registration handle from CreateSink, needed later by DetachSink to unregister the sink.
        /// </summary>
        private System.Windows.Forms.AxHost.ConnectionPointCookie cookie;

        /// <summary>
        /// Backing delegates for the three public events; each is null while it has no subscribers.
        /// </summary>
        private _IDallarixCtrlEvents_OnOfferNotFoundEventHandler _IDallarixCtrlEvents_OnOfferNotFoundEvent;

        private System.EventHandler _IDallarixCtrlEvents_OnOfferChangedEvent;

        private System.EventHandler _IDallarixCtrlEvents_OnOfferClickedEvent;

        /// <summary>
        /// AxHost uses this class identifier to create the underlying ActiveX control.
        /// </summary>
        public AxDallarixCtrl() : 
                base("c4a743de-eaac-4cd0-9bf6-378e8141868b") {
        }
        
        [System.Runtime.InteropServices.DispIdAttribute(4)]
        [System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public virtual string OfferFormat {
            get {
                // Before the control is created, or if attaching failed, access throws instead of
                // returning a default.
                if ((this.ocx == null)) {
                    throw new System.Windows.Forms.AxHost.InvalidActiveXStateException("OfferFormat", System.Windows.Forms.AxHost.ActiveXInvokeKind.PropertyGet);
                }
                return this.ocx.OfferFormat;
            }
            set {
                if ((this.ocx == null)) {
                    throw new System.Windows.Forms.AxHost.InvalidActiveXStateException("OfferFormat", System.Windows.Forms.AxHost.ActiveXInvokeKind.PropertySet);
                }
                this.ocx.OfferFormat = value;
            }
        }
        
        [System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        [System.Runtime.InteropServices.DispIdAttribute(5)]
        public virtual uint Placement {
            get {
                if ((this.ocx == null)) {
                    throw new System.Windows.Forms.AxHost.InvalidActiveXStateException("Placement", System.Windows.Forms.AxHost.ActiveXInvokeKind.PropertyGet);
                }
                return this.ocx.Placement;
            }
            set {
                if ((this.ocx == null)) {
                    throw new System.Windows.Forms.AxHost.InvalidActiveXStateException("Placement", System.Windows.Forms.AxHost.ActiveXInvokeKind.PropertySet);
                }
                this.ocx.Placement = value;
            }
        }
        
        public event _IDallarixCtrlEvents_OnOfferNotFoundEventHandler OnOfferNotFound {
            // Synchronized locks on this instance, so handlers added or removed from several
            // threads at once are not lost.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                this._IDallarixCtrlEvents_OnOfferNotFoundEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                this._IDallarixCtrlEvents_OnOfferNotFoundEvent -= value;
            }
        }
        
        public event System.EventHandler OnOfferChanged {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                this._IDallarixCtrlEvents_OnOfferChangedEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                this._IDallarixCtrlEvents_OnOfferChangedEvent -= value;
            }
        }
        
        public event System.EventHandler OnOfferClicked {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                this._IDallarixCtrlEvents_OnOfferClickedEvent += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                this._IDallarixCtrlEvents_OnOfferClickedEvent -= value;
            }
        }

        protected override void CreateSink() {
            // Needs ocx already set; if it is null or the control has no matching connection
            // point, the exception is discarded and no events will arrive.
            try {
                this.eventMulticaster = new AxDallarixCtrlEventMulticaster(this);
                this.cookie = new System.Windows.Forms.AxHost.ConnectionPointCookie(this.ocx, this.eventMulticaster, typeof(BelneRen._IDallarixCtrlEvents));
            }
            catch (System.Exception) {
            }
        }

        protected override void DetachSink() {
            try {
                // If CreateSink failed, cookie is null and the resulting exception is discarded
                // here as well.
                this.cookie.Disconnect();
            }
            catch (System.Exception) {
            }
        }

        protected override void AttachInterfaces() {
            // The cast throws if the COM object lacks the IDallarixCtrl interface; that exception
            // is discarded, leaving ocx null.
            try {
                this.ocx = ((BelneRen.IDallarixCtrl)(this.GetOcx()));
            }
            catch (System.Exception) {
            }
        }
        
        /// <summary>
        /// Called only from the sink; when nothing is subscribed, the COM event is dropped.
        /// </summary>
        internal void RaiseOnOnOfferNotFound(object sender, _IDallarixCtrlEvents_OnOfferNotFoundEvent e) {
            if ((this._IDallarixCtrlEvents_OnOfferNotFoundEvent != null)) {
                this._IDallarixCtrlEvents_OnOfferNotFoundEvent(sender, e);
            }
        }
        
        internal void RaiseOnOnOfferChanged(object sender, System.EventArgs e) {
            if ((this._IDallarixCtrlEvents_OnOfferChangedEvent != null)) {
                this._IDallarixCtrlEvents_OnOfferChangedEvent(sender, e);
            }
        }
        
        internal void RaiseOnOnOfferClicked(object sender, System.EventArgs e) {
            if ((this._IDallarixCtrlEvents_OnOfferClickedEvent != null)) {
                this._IDallarixCtrlEvents_OnOfferClickedEvent(sender, e);
            }
        }
    }


    /// <summary>
    /// Carries the integer reason from the COM event unchanged to .NET handlers.
    /// </summary>
    public class _IDallarixCtrlEvents_OnOfferNotFoundEvent {
        
        public int reason;
        
        public _IDallarixCtrlEvents_OnOfferNotFoundEvent(int reason) {
            this.reason = reason;
        }
    }

    /// <summary>
    /// ClassInterfaceType.None exposes only the implemented event interface to COM, so callbacks
    /// arrive through that interface's methods.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public class AxDallarixCtrlEventMulticaster : BelneRen._IDallarixCtrlEvents {
        
        private AxDallarixCtrl parent;
        
        public AxDallarixCtrlEventMulticaster(AxDallarixCtrl parent) {
            this.parent = parent;
        }
        
        /// <summary>
        /// Handlers receive the wrapper as sender, not this sink, so they can cast sender to
        /// AxDallarixCtrl.
        /// </summary>
        public virtual void OnOfferNotFound(int reason) {
            parent.RaiseOnOnOfferNotFound(parent, new _IDallarixCtrlEvents_OnOfferNotFoundEvent(reason));
        }
        
        /// <summary>
        /// Parameterless COM events map to the standard EventHandler, with a new empty EventArgs
        /// for each call.
        /// </summary>
        public virtual void OnOfferChanged() {
            parent.RaiseOnOnOfferChanged(parent, new System.EventArgs());
        }
        
        public virtual void OnOfferClicked() {
            parent.RaiseOnOnOfferClicked(parent, new System.EventArgs());
        }
    }

    /// <summary>
    /// Signature for OnOfferNotFound handlers; sender is the AxDallarixCtrl wrapper.
    /// </summary>
    public delegate void _IDallarixCtrlEvents_OnOfferNotFoundEventHandler(object sender, _IDallarixCtrlEvents_OnOfferNotFoundEvent e);
}

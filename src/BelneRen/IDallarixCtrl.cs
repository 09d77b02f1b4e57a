namespace BelneRen {
    using System.Runtime.InteropServices;

    /// <summary>
    /// The ad control's own interface, as AxDallarixCtrl calls it: the offer's format and its
    /// placement, reached through IDispatch by these ids.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IDallarixCtrl {
        
        [DispId(4)]
        string OfferFormat { get; set; }
        
        [DispId(5)]
        uint Placement { get; set; }
    }

    /// <summary>
    /// The control's events as .NET events, which _IDallarixCtrlEvents_EventProvider connects to the
    /// control's connection point.
    /// </summary>
    [ComVisible(false)]
    public interface _IDallarixCtrlEvents_Event {
        
        event _IDallarixCtrlEvents_OnOfferNotFoundEventHandler OnOfferNotFound;
        
        event _IDallarixCtrlEvents_OnOfferChangedEventHandler OnOfferChanged;
        
        event _IDallarixCtrlEvents_OnOfferClickedEventHandler OnOfferClicked;
    }
}

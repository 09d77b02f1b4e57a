/*
 * Exposes three events backed by one COM connection point, which it looks up lazily on the source
 * object passed to the constructor. Each add locks the provider and runs Init on first use. It
 * then advises a new sink helper and records the sink's cookie and delegate in a shared list. Each
 * remove finds the first sink holding an equal delegate and unadvises it. When that sink was the
 * last entry in the list, remove also releases the connection point. All three events share the
 * container, the connection point and the sink list.
 */
#pragma warning disable 1591

namespace BelneRen
{
	#region _IDallarixCtrlEvents_EventProvider Class

	[global::System.Runtime.InteropServices.ComVisibleAttribute(false)]
	internal sealed partial class _IDallarixCtrlEvents_EventProvider : _IDallarixCtrlEvents_Event, global::System.IDisposable
	{
		/// <summary>
		/// Set once by the constructor and used only by Init to find the connection point.
		/// </summary>
		private global::System.Runtime.InteropServices.ComTypes.IConnectionPointContainer m_ConnectionPointContainer;
		/// <summary>
		/// Holds one sink per subscription across all three events; null before Init runs and again
		/// after the last sink is removed.
		/// </summary>
		private global::System.Collections.ArrayList m_aEventSinkHelpers;
		/// <summary>
		/// Null means not connected, which is the condition every add checks before calling Init.
		/// </summary>
		private global::System.Runtime.InteropServices.ComTypes.IConnectionPoint m_ConnectionPoint;

		#region Constructor

		public _IDallarixCtrlEvents_EventProvider(object objSource)
		{
			// The cast runs here, so a source that is not a connection point container fails at
			// construction with an InvalidCastException.
			m_ConnectionPointContainer = (global::System.Runtime.InteropServices.ComTypes.IConnectionPointContainer)objSource;
		}

		#endregion
		#region IDisposable

		public void Dispose()
		{
			// Invokes Finalize on this instance through reflection, which dispatches to any
			// override the type has.
			typeof(object).GetMethod("Finalize", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance).Invoke(this, null);
			// Stops the garbage collector from running the finalizer again after it has already
			// been invoked above.
			global::System.GC.SuppressFinalize(this);
		}

		#endregion
		#region Private Helpers

		/// <summary>
		/// Called only from the event add accessors while the lock is held, so two threads cannot
		/// connect twice.
		/// </summary>
		private void Init()
		{
			global::System.Runtime.InteropServices.ComTypes.IConnectionPoint pCP = null;
			global::System.Guid strGuid = new global::System.Guid(new byte[] {0xdc, 0x24, 0x5c, 0x92, 0x0b, 0x0c, 0xe7, 0x4a, 0x98, 0xf5, 0x18, 0x25, 0x28, 0x22, 0xc8, 0x9c});
			m_ConnectionPointContainer.FindConnectionPoint(ref strGuid, out pCP);
			m_ConnectionPoint = pCP;
			// Starts a fresh list each time a connection is made, replacing the one nulled by the
			// last removal.
			m_aEventSinkHelpers = new global::System.Collections.ArrayList();
		}

		#endregion

		#region _IDallarixCtrlEvents_Event Members

		public event _IDallarixCtrlEvents_OnOfferNotFoundEventHandler OnOfferNotFound
		{
			add
			{
				lock (this)
				{
					if (m_ConnectionPoint == null)
					{
						Init();
					}
					// Every handler gets its own sink and cookie, so adding the same handler twice
					// advises twice and needs two removes.
					_IDallarixCtrlEvents_SinkHelper oSink = new _IDallarixCtrlEvents_SinkHelper();
					int dwCookie = 0;
					m_ConnectionPoint.Advise(oSink, out dwCookie);
					// Kept so that remove can pass the same cookie to Unadvise.
					oSink.m_dwCookie = dwCookie;
					oSink.m_OnOfferNotFoundDelegate = value;
					m_aEventSinkHelpers.Add(oSink);
				}
			}
			remove
			{
				lock (this)
				{
					if (m_aEventSinkHelpers != null)
					{
						// Captured before RemoveAt; this is sound because the loop breaks right
						// after removing an item.
						int nCount = m_aEventSinkHelpers.Count;
						for (int i = 0; i < nCount; i++)
						{
							_IDallarixCtrlEvents_SinkHelper oSink = (_IDallarixCtrlEvents_SinkHelper)m_aEventSinkHelpers[i];
							if ((oSink.m_OnOfferNotFoundDelegate != null))
							{
								if (oSink.m_OnOfferNotFoundDelegate.Equals(value))
								{
									m_aEventSinkHelpers.RemoveAt(i);
									m_ConnectionPoint.Unadvise(oSink.m_dwCookie);
									// Compares the count taken before removal. For example, with
									// one OnOfferChanged sink and one OnOfferClicked sink,
									// removing the clicked handler sees a count of 2 and keeps the
									// connection.
									if (nCount == 1)
									{
										global::System.Runtime.InteropServices.Marshal.ReleaseComObject(m_ConnectionPoint);
										// Nulling these fields makes the next add call Init again.
										m_ConnectionPoint = null;
										m_aEventSinkHelpers = null;
									}
									break;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Follows the same pattern as OnOfferNotFound, with sinks stored in the shared list.
		/// </summary>
		public event _IDallarixCtrlEvents_OnOfferChangedEventHandler OnOfferChanged
		{
			add
			{
				lock (this)
				{
					if (m_ConnectionPoint == null)
					{
						Init();
					}
					_IDallarixCtrlEvents_SinkHelper oSink = new _IDallarixCtrlEvents_SinkHelper();
					int dwCookie = 0;
					m_ConnectionPoint.Advise(oSink, out dwCookie);
					oSink.m_dwCookie = dwCookie;
					oSink.m_OnOfferChangedDelegate = value;
					m_aEventSinkHelpers.Add(oSink);
				}
			}
			remove
			{
				lock (this)
				{
					if (m_aEventSinkHelpers != null)
					{
						int nCount = m_aEventSinkHelpers.Count;
						for (int i = 0; i < nCount; i++)
						{
							_IDallarixCtrlEvents_SinkHelper oSink = (_IDallarixCtrlEvents_SinkHelper)m_aEventSinkHelpers[i];
							if ((oSink.m_OnOfferChangedDelegate != null))
							{
								if (oSink.m_OnOfferChangedDelegate.Equals(value))
								{
									m_aEventSinkHelpers.RemoveAt(i);
									m_ConnectionPoint.Unadvise(oSink.m_dwCookie);
									if (nCount == 1)
									{
										global::System.Runtime.InteropServices.Marshal.ReleaseComObject(m_ConnectionPoint);
										m_ConnectionPoint = null;
										m_aEventSinkHelpers = null;
									}
									break;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Follows the same pattern again, so last-removal release counts sinks from all three
		/// events.
		/// </summary>
		public event _IDallarixCtrlEvents_OnOfferClickedEventHandler OnOfferClicked
		{
			add
			{
				lock (this)
				{
					if (m_ConnectionPoint == null)
					{
						Init();
					}
					_IDallarixCtrlEvents_SinkHelper oSink = new _IDallarixCtrlEvents_SinkHelper();
					int dwCookie = 0;
					m_ConnectionPoint.Advise(oSink, out dwCookie);
					oSink.m_dwCookie = dwCookie;
					oSink.m_OnOfferClickedDelegate = value;
					m_aEventSinkHelpers.Add(oSink);
				}
			}
			remove
			{
				lock (this)
				{
					if (m_aEventSinkHelpers != null)
					{
						int nCount = m_aEventSinkHelpers.Count;
						for (int i = 0; i < nCount; i++)
						{
							_IDallarixCtrlEvents_SinkHelper oSink = (_IDallarixCtrlEvents_SinkHelper)m_aEventSinkHelpers[i];
							if ((oSink.m_OnOfferClickedDelegate != null))
							{
								if (oSink.m_OnOfferClickedDelegate.Equals(value))
								{
									m_aEventSinkHelpers.RemoveAt(i);
									m_ConnectionPoint.Unadvise(oSink.m_dwCookie);
									if (nCount == 1)
									{
										global::System.Runtime.InteropServices.Marshal.ReleaseComObject(m_ConnectionPoint);
										m_ConnectionPoint = null;
										m_aEventSinkHelpers = null;
									}
									break;
								}
							}
						}
					}
				}
			}
		}

		#endregion
	}
	#endregion
}
#pragma warning restore 1591

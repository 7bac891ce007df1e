/*
 * Connects OnStateChange handlers to the COM connection point of the container passed to the
 * constructor. The connection point is looked up on the first add. Each added handler gets its own
 * sink helper, which is advised separately and tracked in a list together with its cookie. The
 * point is released when the last matching sink is removed, or by Finalize or Dispose. Every
 * change to the list and the point happens under a lock on the instance.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Collections;
namespace RdcServerLib
{
#pragma warning disable 67
	internal sealed partial class _IControlApiEvents_EventProvider : _IControlApiEvents_Event , IDisposable		
	{
 
		private System.Runtime.InteropServices.ComTypes.IConnectionPointContainer m_ConnectionPointContainer;

		private ArrayList m_aEventSinkHelpers;
		private System.Runtime.InteropServices.ComTypes.IConnectionPoint m_ConnectionPoint;

		private void Init()
		{
			Guid                  tmpGuid = typeof(_IControlApiEvents).GUID;
			// Asks the container for the point whose interface GUID is _IControlApiEvents.
			m_ConnectionPointContainer .FindConnectionPoint (ref tmpGuid , out m_ConnectionPoint );
			m_aEventSinkHelpers = new ArrayList();
		}
 

		public void add_OnStateChange(_IControlApiEvents_OnStateChangeEventHandler eventHandler)
		{
			lock(this)
			{
				if (m_ConnectionPoint == null)
					Init();
				_IControlApiEvents_SinkHelper tmpSinkHelper = new _IControlApiEvents_SinkHelper();
				 
				m_ConnectionPoint.Advise( tmpSinkHelper, out int cookie);
 
				// The cookie is kept so removal can unadvise exactly this sink.
				tmpSinkHelper.m_dwCookie = cookie;
 
				tmpSinkHelper.m_OnStateChangeDelegate = eventHandler;
 
				m_aEventSinkHelpers.Add(tmpSinkHelper);
			}
 		}
 
		public void remove_OnStateChange(_IControlApiEvents_OnStateChangeEventHandler eventHandler)
		{
			lock(this)
			{
				if (m_aEventSinkHelpers == null)
					return;
				int count = m_aEventSinkHelpers.Count;
 		
				for (int i = 0;i < count ; i++)
				{
					_IControlApiEvents_SinkHelper tmpSinkHelper = (_IControlApiEvents_SinkHelper)m_aEventSinkHelpers[i];
 
					// Only the first sink holding an equal delegate is removed, so a handler added
					// twice needs two removals.
					if ((tmpSinkHelper.m_OnStateChangeDelegate) != null && (tmpSinkHelper.m_OnStateChangeDelegate.Equals(eventHandler)) )
					{
						 m_aEventSinkHelpers.RemoveAt(i);
						
						m_ConnectionPoint.Unadvise( tmpSinkHelper.m_dwCookie);
						
 
						// count was read before RemoveAt, so a value of 1 means the list is now
						// empty; the point is then released, and the next add runs Init again.
						if (count > 1)
							break;
						
						Marshal.ReleaseComObject(m_ConnectionPoint);
						m_ConnectionPoint = null;
						m_aEventSinkHelpers = null;	
				    	break;
 					}
				}
			}
		}
 
 
		public _IControlApiEvents_EventProvider  (object container)
		{
			m_ConnectionPointContainer = (IConnectionPointContainer )container;
		}


		public void Dispose()
		{ 
			Finalize(); 
			GC.SuppressFinalize(this); 
		}

	}

	internal sealed partial class _IControlApiEvents_EventProvider
	{
		event _IControlApiEvents_OnStateChangeEventHandler _IControlApiEvents_Event.OnStateChange
		{
			add { add_OnStateChange(value); }
			remove { remove_OnStateChange(value); }
		}

		// Unadvises every sink still advised and releases the connection point, as
		// remove_OnStateChange does for the last one.
		public void Finalize()
		{
			lock(this)
			{
				// Init sets both fields together, so a non-null point implies a non-null list.
				if (m_ConnectionPoint == null)
					return;
				foreach (_IControlApiEvents_SinkHelper tmpSinkHelper in m_aEventSinkHelpers)
					m_ConnectionPoint.Unadvise( tmpSinkHelper.m_dwCookie);
				m_aEventSinkHelpers.Clear();
				Marshal.ReleaseComObject(m_ConnectionPoint);
				m_ConnectionPoint = null;
				m_aEventSinkHelpers = null;
			}
		}
	}
#pragma warning restore 67
}

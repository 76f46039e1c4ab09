using System;

namespace EvreRio
{
	public class UpdateControlEventArgs
	{		
		public UpdateControlEventArgs()
		{
		}

		/// <summary>
		/// state는 Event_Run_Update시 fire되는 오브젝트의 해당 상태를 나타내는 값이다.
		/// </summary>
		public enum States
		{
			/// <summary>
			/// States.Prepare는 update 준비를 나타낸다.
			/// </summary>
			Prepare,
			
			/// <summary>
			/// States.Progress는 update의 진행사항을 나타낸다. <see cref="UpdateControlEventArgs.Value"/>를 보고 진행도를 확인한다.
			/// </summary>
			Progress,
			
			/// <summary>
			/// States.Error는 update 도중 error가 발생하였을 경우를 나타낸다. 이 경우 UpdateServerResult의 Event_Error를 참조하기 바람.
			/// </summary>
			Error,

			/// <summary>
			/// States.Step은 update를 실행중인 process가 바뀌었을 경우를 나타낸다. 이 때 <see cref="UpdateControlEventArgs.Value"/>는 변경된 프로세스의 step을 나타낸다.
			/// </summary>
			Step,
			
			/// <summary>
			/// States.Success는 update가 무사히 끝났음을 나타낸다. 이 때 UpdateServerResult는 OK이다.
			/// </summary>
			Success,

			Abort,
			Terminate,
			DeltaFail,

			Download,
			SelfUpdate
		};

		private States				m_State;
		private UpdateServerResult	m_Result;
		private object				m_Value;
		private string				m_message;

		/// <summary>
		/// State는 Event_Run_Update시 fire되는 오브젝트의 해당 상태를 나타내는 값을 반환한다.
		/// </summary>
		public States State
		{
			get
			{
				return m_State;
			}

			set
			{
				m_State = value;
			}
		}

		/// <summary>
		/// Result는 Update가 진행된 결과를 반환한다.
		/// </summary>
		public UpdateServerResult Result
		{
			get
			{
				return m_Result;
			}

			set
			{
				m_Result = value;
			}
		}

		public object Value
		{
			get
			{
				return m_Value;
			}

			set
			{
				m_Value = value;
			}
		}

		public string Message
		{
			get
			{
				return m_message;
			}
			set
			{
				m_message = value;
			}
		}
	}

	/// <summary>
	/// A process-wide singleton. The progress state is shared, so each step must call
	/// SetMaxProgress before raising progress.
	/// </summary>
	internal class EventManager
	{
		public delegate void Event_Notify( UpdateControlEventArgs e );
		public event Event_Notify Notify;

		static private EventManager m_this = new EventManager();
		public static EventManager GetInstance()
		{
			return m_this;
		}

		int m_maxProgress = 0;
		int m_currentProgress = 0;
		public static void SetMaxProgress( int max )
		{
			m_this.m_maxProgress = max;
			m_this.m_currentProgress = 0;
		}

		/// <summary>
		/// When raise is true, the counter is reset and current is raised as an increment, so it
		/// ends up as the absolute value.
		/// </summary>
		public static void SetCurrentProgress( int current, bool raise )
		{
			if ( true == raise )
			{
				m_this.m_currentProgress = 0;
				RaiseNotifyProgress( current );
			}
			else
			{
				m_this.m_currentProgress = current;
			}
		}

		public static void RaiseNotifyProgress()
		{
			RaiseNotifyProgress( 1 );
		}

		/// <summary>
		/// The counter is clamped to the maximum so the ratio never goes above 1. If the maximum is
		/// 0 the division gives NaN, or 0 when the counter is also 0.
		/// </summary>
		static public void RaiseNotifyProgress( int add )
		{
			UpdateControlEventArgs e = new UpdateControlEventArgs();

			m_this.m_currentProgress += add;
			if ( m_this.m_maxProgress < m_this.m_currentProgress )
				m_this.m_currentProgress = m_this.m_maxProgress;

			e.Result	= UpdateServerResult.OK;
			e.State		= UpdateControlEventArgs.States.Progress;
			e.Value		= (double)m_this.m_currentProgress / m_this.m_maxProgress;
			m_this.RaiseNotifyEvent( e );
		}

		static public void RaiseNotifyNextStep( DoUpdateStep step )
		{
			UpdateControlEventArgs e = new UpdateControlEventArgs();

			e.Result	= UpdateServerResult.OK;
			e.State		= UpdateControlEventArgs.States.Step;
			e.Value		= step;
			m_this.RaiseNotifyEvent( e );
		}

		/// <summary>
		/// Reuses the Step state, so handlers have to tell a process id apart from a DoUpdateStep
		/// by the type of Value.
		/// </summary>
		static public void RaiseNotifyExecuteProcessId( int processId )
		{
			UpdateControlEventArgs e = new UpdateControlEventArgs();

			e.Result	= UpdateServerResult.OK;
			e.State		= UpdateControlEventArgs.States.Step;
			e.Value		= processId;
			m_this.RaiseNotifyEvent( e );
		}

		bool m_enable = true;

		private EventManager()
		{
		}

		public void EnableEvent( bool enable )
		{
			m_enable = enable;
		}

		public bool IsEnableEvent()
		{
			return m_enable;
		}

		/// <summary>
		/// Returns false when no handler is attached or events are disabled, and the event is then
		/// dropped.
		/// </summary>
		public bool RaiseNotifyEvent( UpdateControlEventArgs e )
		{
			if ( null != Notify && m_enable == true )
			{ 
				Notify(e);
				return true;
			}
			return false;
		}

		public bool RaiseNotifyEvent( UpdateServerResult result, UpdateControlEventArgs.States state )
		{
			UpdateControlEventArgs e = new UpdateControlEventArgs();

			e.Result	= result;
			e.State		= state;
			return RaiseNotifyEvent( e );
		}
	}
}

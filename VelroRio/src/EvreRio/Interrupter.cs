using System.Threading;

namespace EvreRio
{
	class Interrupter
	{
		
		private bool m_abort = false;
        private static readonly int m_indexHold = 0;
        private static Interrupter m_this = new Interrupter();
        
        private  ManualResetEvent[] m_interruptEvent = new ManualResetEvent[1]; // must hold indexHold is exist. and not must align
        
		private Interrupter()
		{
			m_interruptEvent[m_indexHold ] = new ManualResetEvent(true);
            m_interruptEvent[m_indexHold].Set();
		}

        /// <summary>
        /// hold condition occurences
        /// </summary>
        public static void Hold()
        {
            if (false == IsAbort())
            {
                m_this.m_interruptEvent[m_indexHold].Reset();
            }
        }


        /// <summary>
        /// continue condition occurences
        /// </summary>
        public static void Continue()
        {
            if (false == IsAbort())
            {
                m_this.m_interruptEvent[m_indexHold].Set();
            }
        }


        /// <summary>
        /// give warning who hold
        /// </summary>
        public static void WaitInterrupter()
        {
            if (false == IsAbort())
            {
                WaitHandle.WaitAny(m_this.m_interruptEvent);
            }
        }


        /// <summary>
        /// 중단(시간 오래걸림)
        /// </summary>
        public static void SetAbort()
        {
            Continue();
            m_this.m_abort = true;
        }

        /// <summary>
        /// 중단 상황
        /// </summary>
        public static bool IsAbort()
        {
            return m_this.m_abort;
        }
		
		/// <summary>
		/// hier needn't return value
		/// </summary>
		public static bool IsRunConditionOK()
		{
			WaitInterrupter();
			if (IsAbort())
			{
				return false;
			}

			return true;
		}

        public static bool IsAbortedRun_WithEvent()
        {
            if (false == IsRunConditionOK())
            {
                UpdateLog.WriteLog("[Abort]", "Abort");
                return true;
            }
            return false;
        }

        
	}
}

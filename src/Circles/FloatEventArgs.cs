/*
 * Event argument classes that carry one parsed float or one parsed scan result from the network
 * listener to robot event handlers, read-only once constructed.
 */
using System;

namespace Circles
{
	public class FloatEventArgs : EventArgs
	{
		public FloatEventArgs(float value)
		{
			m_Value = value;
		}

		public float Value
		{
			get { return m_Value; }
		}

		private float m_Value;
	}

	public class ScanResultEventArgs : EventArgs
	{
        public ScanResultEventArgs(ScanResult value)
        {
            m_Value = value;
        }

        public ScanResult Value
        {
            get { return m_Value; }
        }

		private ScanResult m_Value;
	}
}

using System;

namespace Trasferimenti2.Common {

	public class TimeoutException : Exception {
	  public TimeoutException() {}
	}

}

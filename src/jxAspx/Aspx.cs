using System;
using jxHost;

namespace jxAspx
{
	public static class Aspx
	{
		public static IAspxEngine CreateAspxEngine(string appName, string virtualRoot, string physicalRoot, IAspxRequestBroker broker)
		{
			throw new NotImplementedException("ASP.NET pages through the jxAspx engine");
		}
	}
}

/*
 * Holds a namespace, class and method used to match stack points; functionName joins them with
 * dots, as in "A.B.C".
 */
namespace Beltarex.Intercept.SEManager.CustomHandlers.XMonitor
{
	public class FunctionNodeTemplate
	{
		public string NameSpace;
		public string Class;
		public string Method;

		public FunctionNodeTemplate(string NameSpace,string Class,string Method)
		{
			this.NameSpace = NameSpace;
			this.Class = Class;
			this.Method = Method;
		}

		public string functionName
		{
			get
			{
				return NameSpace + "." + Class + "." + Method;
			}
		}
	}
}

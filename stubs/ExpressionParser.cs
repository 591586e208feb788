// Adattatore per info.lundin.Math.ExpressionParser: la forma chiamata dal programma,
// che passa al vero parser del pacchetto NuGet info.lundin.math.dll (namespace info.lundin.math).
using System.Collections;

namespace info.lundin.Math
{
	public class ExpressionParser
	{
		global::info.lundin.math.ExpressionParser parser = new global::info.lundin.math.ExpressionParser();

		public double Parse(string espressione, Hashtable valori)
		{
			return parser.Parse(espressione);
		}
	}
}

/*
 * Builds the XML that PRTG reads from a sensor. It is a prtg root with an optional error flag, one
 * result per channel and a text element, written on a single line. Each result prints its value
 * with invariant culture, marks float values, and adds a unit or decimal mode only when one is
 * set.
 */
using System.Globalization;
using System.Xml.Linq;

namespace Lordalix.Xml
{
	public enum UnitType { BytesDisk, Percent, TimeDays, Count }

	public enum DecimalModeType { One }

	public class Result(string channel, object value)
	{
		public string Channel = channel;
		public object Value = value;
		public UnitType? Unit;
		public DecimalModeType? DecimalMode;

		public XElement ToXml()
		{
			return new XElement("result",
				new XElement("channel", Channel),
				new XElement("value", String.Format(CultureInfo.InvariantCulture, "{0:0.###}", System.Convert.ToDouble(Value))),
				Value is float ? new XElement("float", 1) : null,
				Unit == null ? null : new XElement("unit", Unit),
				DecimalMode == null ? null : new XElement("DecimalMode", DecimalMode));
		}
	}

	public class Prtg(string text, bool error = false)
	{
		public string Text = text;
		public bool Error = error;
		public List<Result> Results = new List<Result>();

		public override string ToString()
		{
			return new XElement("prtg", Error ? new XElement("error", 1) : null, Results.Select(result => result.ToXml()), new XElement("text", Text)).ToString(SaveOptions.DisableFormatting);
		}
	}
}

/*
 * Builds the logger from the Debug setting, which is used only if it is a string. Convert turns
 * text into a type with invariant culture, and any failure becomes a FormatException that names
 * the field and the text.
 */
using System.Globalization;
using Lordalix.Config;
using Lordalix.Logging;

namespace NetAppUtils
{
	public static class Utils
	{
		public static Logger CreateLogger(Config config) => new Logger(config["Debug"] as string);

		public static T Convert<T>(string value, string name)
		{
			try
			{
				return (T)System.Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
			}
			catch (Exception ex)
			{
				throw new FormatException(String.Format("Cannot convert {0} '{1}' to {2}", name, value, typeof(T).Name), ex);
			}
		}
	}
}

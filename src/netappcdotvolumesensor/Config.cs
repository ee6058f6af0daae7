/*
 * Holds the sensor's command-line settings as a list of items, each of which parses and stores its
 * own text value. parseArguments matches each -name=value argument to the item whose Argument
 * equals the name and stops at the first bad one. After that it reports the first required item
 * that still has no value. Items must be added to Instance before parsing, and the indexer reads a
 * value back by either Name or Argument.
 */
using System.Globalization;

namespace Lordalix.Config
{
	public class ConfigItem(string name, string argument, string description, bool required)
	{
		public string Name = name, Argument = argument, Description = description;
		public bool Required = required;
		/// <summary>
		/// Null means the item was never given, which is what the required check in parseArguments
		/// looks for.
		/// </summary>
		public object Value;

		// Gives the error message or null
		public virtual string Parse(string value)
		{
			Value = value;
			return null;
		}
	}

	public class ConfigItemInteger : ConfigItem
	{
		public int Minimum = int.MinValue, Maximum = int.MaxValue;

		public ConfigItemInteger(string name, string argument, string description, int defaultValue)
			: base(name, argument, description, false)
		{
			Value = defaultValue;
		}

		public override string Parse(string value)
		{
			int number;
			// NumberStyles.Integer allows surrounding whitespace and a leading sign. With Minimum
			// 1 and Maximum 65535, "65536" or "x" both return the range message, and Value keeps
			// its default.
			if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) || number < Minimum || number > Maximum)
				return String.Format("Argument -{0} ({1}) must be an integer from {2} to {3}", Argument, Description, Minimum, Maximum);
			Value = number;
			return null;
		}
	}

	public class Config
	{
		public static readonly Config Instance = new Config();

		public List<ConfigItem> Items = new List<ConfigItem>();

		/// <summary>
		/// Gives the first item whose Name or Argument equals the key, so the key must match some
		/// item.
		/// </summary>
		public object this[string name] => Items.Find(item => item.Name == name || item.Argument == name).Value;

		// Arguments have the form -argument=value
		public bool parseArguments(string[] args, out string ErrorMessage)
		{
			foreach (string arg in args)
			{
				int equals = arg.IndexOf('=');
				// An argument is matched only if it starts with "-" and has an "=" after at least
				// one name character. For "-port=443", equals is 5 and the name is "port", while
				// "-=x" or "port=443" give no item. The value is everything after the first "=",
				// so it may itself contain "=".
				ConfigItem item = arg.StartsWith("-") && equals > 1 ? Items.Find(i => i.Argument == arg.Substring(1, equals - 1)) : null;
				ErrorMessage = item == null ? "Unknown argument " + arg : item.Parse(arg.Substring(equals + 1));
				if (ErrorMessage != null)
					return false;
			}
			// Only the first missing item is reported. Integer items start with a default and are
			// never required, so they never show up here.
			ConfigItem missing = Items.Find(item => item.Required && item.Value == null);
			ErrorMessage = missing == null ? null : String.Format("Missing argument -{0} ({1})", missing.Argument, missing.Description);
			return missing == null;
		}
	}
}

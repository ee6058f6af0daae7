/*
 * Appends lines of the form "time LEVEL message" to the file given at construction. With a null
 * path, Debug and Error do nothing.
 */
namespace Lordalix.Logging
{
	// Without a path the logger writes nothing
	public class Logger(string path)
	{
		public void Debug(string message) => Write("DEBUG", message);

		public void Error(string message) => Write("ERROR", message);

		void Write(string level, string message)
		{
			if (path != null)
				File.AppendAllText(path, String.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2}{3}", DateTime.Now, level, message, Environment.NewLine));
		}
	}
}

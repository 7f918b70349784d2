using System.Text;
namespace Pelnemex.Encode {
	internal class HtmlEntity {
		public char Character { get; private set; }
		public string EntityName { get; private set; }
		internal HtmlEntity(char character, string entityName) {
			this.Character = character;
			this.EntityName = entityName;
		}
	}

	/// <summary>
	/// This class takes a source string and converts it to an HTML-encoded output string.
	/// </summary>
	public class HtmlEncoder {
		private static readonly HtmlEntity[] htmlEntities = new HtmlEntity[] {
			new HtmlEntity('"', "&quot;"),
			new HtmlEntity('\'', "&apos;"),
			new HtmlEntity('&', "&amp;"),
			new HtmlEntity('<', "&lt;"),
			new HtmlEntity('>', "&gt;")
		};

		/// <summary>
		/// Encodes a source string with HTML entities
		/// </summary>
		/// <param name="data">The source string to be encoded</param>
		/// <returns>An HTML-encoded string</returns>
		public static string Encode(string data) {
			StringBuilder buffer = new StringBuilder();

			// Each char is mapped on its own, so "a<b" becomes "a&lt;b" and existing "&amp;"
			// becomes "&amp;amp;". Null data throws; empty data gives an empty string.
			foreach (char c in data) {
				buffer.Append(getEntity(c));
			}

			// return the buffer as a string
			return buffer.ToString();
		}

		/// <summary>
		/// Gives the entity for the five listed characters, otherwise the character itself.
		/// </summary>
		private static string getEntity(char c) {
			foreach (var e in htmlEntities) {
				if (e.Character == c)
					return e.EntityName;
			}

			// entity not found - return the input character
			return c.ToString();
		}
	}
}

using System.Text;
using System.Xml.Serialization;

namespace Pelnemex.Data
{
    /// <summary>
    /// Basic-auth credentials. The connection constructors that take these settings keep them only
    /// when Enabled is true.
    /// </summary>
    public class BasicAuthenticationWebApiSettings
    {
        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="BasicAuthenticationWebApiSettings" /> is enabled.
        /// </summary>
        /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
        [XmlAttribute("enabled")]
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets or sets the username used to connect to the Web API.
        /// </summary>
        /// <value>The username.</value>
        public string Username { get; set; }

        /// <summary>
        /// Gets or sets the password used to connect to the Web API.
        /// </summary>
        /// <value>The password.</value>
        public string Password { get; set; }

        /// <summary>
        /// Gets or sets the domain on which the username is located.
        /// </summary>
        /// <value>The domain.</value>
        public string Domain { get; set; }

        /// <summary>
        /// Gets the combined username using the domain\username and the password separated by a colon (:).
        /// </summary>
        /// <returns>System.String.</returns>
        public string GetCombinedUsernamePassword()
        {
            var combinedUsernamePassword = new StringBuilder();

            if (!string.IsNullOrEmpty(Domain))
            {
                combinedUsernamePassword.Append(Domain);
                combinedUsernamePassword.Append("\\");
            }

            // A null Username appends nothing, giving e.g. ":pw".
            combinedUsernamePassword.Append(Username);

            combinedUsernamePassword.Append(":").Append(Password);

            return combinedUsernamePassword.ToString();
        }
    }
}

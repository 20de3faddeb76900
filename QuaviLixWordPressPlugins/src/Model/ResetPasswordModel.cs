using System.Runtime.Serialization;

namespace QuaviLix.WordPressPlugins.Model
{
    /// <summary>
    /// Represents reset password request model.
    /// </summary>
    [DataContract]
    public class ResetPasswordModel
    {
        /// <summary>
        /// Reset password link.
        /// </summary>
        [DataMember(Name = "link", EmitDefaultValue = false)]
        public string Link { get; set; }
    }
}

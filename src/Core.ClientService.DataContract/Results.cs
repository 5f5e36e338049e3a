/*
 * Result and login data types returned by the service, with the flag enum of a user's encryption
 * kinds and the exception for a user signed in elsewhere.
 */
using System;
using System.IO;
using System.Text.Json.Serialization;

namespace Core.ClientService.DataContract {
    /// <summary>
    /// A result file: the stream travels beside the result, not inside its JSON.
    /// </summary>
    public class FileResult {
        /// <summary>
        /// The proxy and host move the first Stream property as raw reply bytes, so it must stay
        /// out of the JSON.
        /// </summary>
        [JsonIgnore]
        public Stream Stream { get; set; }
        public long StreamLength { get; set; }
        public string TgtFileName { get; set; }
    }

    public class PreTranslateResult {
        public int SplitCount { get; set; }
    }

    public class UserTypeResult {
        public string SessionId { get; set; }
        public UserEncryptionType Type { get; set; }
        public string DongleUserPassword { get; set; }
        public string DongleToken { get; set; }
    }

    public class ClientLoginResult {
        public string UserName { get; set; }
    }

    public class MachineCode {
        public string Code { get; set; }
        public string ComputerName { get; set; }
        public string Mac { get; set; }
    }

    public enum LoginApp {
        Client
    }

    public enum DomainType {
        Normal
    }

    [Flags]
    public enum UserEncryptionType {
        None = 0,
        Dongle = 1,
        Hardware = 2
    }

    /// <summary>
    /// The proxy rebuilds a server exception from its type name with one string argument, so this
    /// constructor lets the type arrive intact instead of as a plain Exception.
    /// </summary>
    public class UserLoginedOnOtherPlaceException : Exception {
        public UserLoginedOnOtherPlaceException(string message) : base(message) { }
    }
}

// Stand-in for the USB dongle's library: the device is not here, so no dongle is ever attached.
// It is a licence check: nothing may make it succeed.
using System;

namespace Core.ClientService.Client {
    public static class Dongle {
        public static byte[] EncryptionData(string userPassword, string token) {
            throw new InvalidOperationException("No dongle attached.");
        }
    }
}

using Core.ClientService.Client;
using Core.ClientService.DataContract;
using Core.Model;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Example {
    /// <summary>
    /// Usage: &lt;host&gt; &lt;port&gt; &lt;user&gt; &lt;password&gt; &lt;file&gt; &lt;targetFolder&gt;. Logs in
    /// and translates the file in parts of two pages, merged.
    /// </summary>
    public static class Program {
        public static async Task Main(string[] args) {
            ClientManager.Init(args[0], int.Parse(args[1]), Path.Combine(Path.GetTempPath(), "example-temp"));
            await ClientManager.ConnectAsync();
            await ClientManager.LoginAsync(args[2], args[3], LoginApp.Client);

            var path = await ClientManager.MergeTranslateFileAsync(Guid.NewGuid(), false, args[4], args[5], TgtFileTypeForPdfOrImage.Word, LanguageType.English, LanguageType.Chinese, splitPages: 2, cb: step => Console.WriteLine(step));

            Console.WriteLine(path);
            ClientManager.Close();
        }
    }
}

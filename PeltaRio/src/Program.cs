using System;
using System.Threading.Tasks;

namespace PeltaRio
{
    public static class Program
    {
        /// <summary>
        /// Starts the uploader on the console: commands are read from standard input.
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            var app = await App.CreateAsync(Console.In, Console.Out);
            await app.RunAsync();
            return 0;
        }
    }
}

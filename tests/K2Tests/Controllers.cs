/*
 * Builds K2_ServerAPI controllers to run inside the test process. Settings reads
 * customsettings.json from the test output folder and binds its "settings" section. New passes a
 * Logged logger and those settings to the controller's constructor, then gives the controller an
 * HTTP context whose remote and local addresses are both loopback. Logged keeps every formatted
 * message so tests can check what a controller logged.
 */
using System.Net;
using K2_ServerAPI;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace K2Tests
{
    /// <summary>
    /// K2_ServerAPI's controllers in this process, with customsettings.json bound as the program binds it,
    /// called from this machine
    /// </summary>
    internal static class Controllers
    {
        internal static Settings Settings()
        {
            IConfiguration configuration = new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "customsettings.json")).Build();
            // Get returns null when the file has no "settings" section, so the controller would
            // then receive null settings.
            return configuration.GetSection("settings").Get<Settings>();
        }

        internal static T New<T>(Logged Logger) where T : ControllerBase
        {
            // Activator picks the constructor by argument types, so the controller needs one
            // taking this logger and IOptions<Settings>; any other shape throws at run time. The
            // settings file is read again on every call.
            T controller = (T)Activator.CreateInstance(typeof(T), Logger, Options.Create(Settings()));
            DefaultHttpContext context = new DefaultHttpContext();
            context.Connection.RemoteIpAddress = IPAddress.Loopback;
            context.Connection.LocalIpAddress = IPAddress.Loopback;
            controller.ControllerContext = new ControllerContext() { HttpContext = context };
            return controller;
        }
    }

    /// <summary>
    /// Logger that keeps what is logged
    /// </summary>
    internal class Logged : ILogger<ControllerBase>
    {
        internal readonly List<string> Messages = new List<string>();

        public IDisposable BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // Concurrent Log calls could corrupt the list without this lock.
            lock (Messages)
                Messages.Add(formatter(state, exception));
        }
    }
}

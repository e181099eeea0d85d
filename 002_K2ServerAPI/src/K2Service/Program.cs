/*
 * Starts the web API host. On Windows it registers an event log source and sends logging to both
 * the console and that log. It then picks a settings file, copying or updating it in a per-company
 * folder when the install path fits a known layout, and loads that file plus an
 * environment-specific variant into configuration. The "settings" section is bound to Settings for
 * the controllers, and two configuration flags decide whether Swagger and HTTPS redirection are
 * enabled before the app starts serving.
 */
using K2_ServerAPI;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging.EventLog;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
namespace K2Service
{
    internal class Program
    {
        static void Main(string[] args)
        {
            // Event log sources exist only on Windows, so both the check and the creation sit
            // behind the platform test.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && !EventLog.SourceExists("Resource Kit config API"))
                EventLog.CreateEventSource("Resource Kit config API", "Resource Kit services");
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.ClearProviders();
            builder.Logging.AddConsole();
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                builder.Logging.AddEventLog(new EventLogSettings
                {
                    LogName = "Resource Kit services",
                    SourceName = "Resource Kit config API",
                });
            var basePath = AppDomain.CurrentDomain.BaseDirectory;
            var configPath = Path.Combine(basePath, "customsettings.json");
            // Swaps two install-path segments to find the custom copy, e.g. ...\Standard\...
            // becomes ...\Custom\Companies\AllCompanies\...; if neither segment occurs, the paths
            // stay equal and the copy and update block is skipped.
            string tempPath = configPath.Replace("\\Standard\\", "\\Custom\\Companies\\AllCompanies\\").Replace("\\K2_Server\\K2_ServerAPI\\", "\\K2_Server\\Files\\Others\\AllUsers\\");
            if (tempPath != configPath)
            {
                if (File.Exists(tempPath) && File.Exists(configPath))
                {
                    bool fileChanged = false;
                    JsonNode json = null;
                    string jsonContent = string.Empty;
                    using (StreamReader r = new StreamReader(tempPath))
                    {
                        // A missing custRel stays 0, so a file without it counts as out of date.
                        int custRel = 0;
                        jsonContent = r.ReadToEnd();
                        json = JsonNode.Parse(jsonContent);
                        if (json != null)
                        {
                            JsonNode jn = json["settings"];
                            if (jn != null)
                            {
                                JsonNode cr = jn["custRel"];
                                if (cr != null)
                                    custRel = (int)cr;
                                // Below 1, "requests" is dropped and custRel is set to 1, so a
                                // later start leaves the file alone; the key is removed first
                                // because JsonObject.Add throws on a duplicate key.
                                if (custRel < 1)
                                {
                                    fileChanged = true;
                                    jn.AsObject().Remove("requests");
                                    jn.AsObject().Remove("custRel");
                                    jn.AsObject().Add("custRel", 1);
                                }
                            }
                        }
                    }
                    // The rewrite runs only after the reader is disposed, because the reader holds
                    // the file open inside its using block.
                    if (fileChanged)
                    {
                        if (json != null)
                        {
                            jsonContent = json.ToJsonString();
                            using (StreamWriter w = new StreamWriter(tempPath, false))
                            {
                                w.Write(jsonContent);
                            }
                        }
                    }
                }
                else if (!File.Exists(tempPath) && File.Exists(configPath))
                {
                    // Without the custom folder, the shipped file is used in place and no folder
                    // is created.
                    string tempDirectory = Path.GetDirectoryName(tempPath)!;
                    if (Directory.Exists(tempDirectory))
                        File.Copy(configPath, tempPath);
                    else
                        tempPath = configPath;
                }
            }

            if(File.Exists(tempPath))
                builder.Configuration.AddJsonFile(tempPath);
            // Builds the environment-specific name, e.g. customsettings.Development.json for the
            // Development environment; the match relies on a backslash separator.
            tempPath = tempPath.Replace("\\customsettings.json", $"\\customsettings.{builder.Environment.EnvironmentName}.json");
            if (File.Exists(tempPath))
                builder.Configuration.AddJsonFile(tempPath);
            builder.Services.Configure<Settings>(builder.Configuration.GetSection("settings"));
            builder.Services.AddControllers();
            builder.Services.AddEndpointsApiExplorer();
            builder.Services.AddSwaggerGen();
            var app = builder.Build();
            // bool.Parse throws on a missing or non-boolean value, so each of these keys must be
            // present for startup to succeed.
            if (bool.Parse(app.Configuration["SwaggerUI"]!))
            {
                app.UseSwagger();
                app.UseSwaggerUI();
            }
            if (bool.Parse(app.Configuration["HttpsRedirection"]!))
                app.UseHttpsRedirection();
            app.UseAuthorization();
            app.MapControllers();
            app.Run();
        }
    }
}

/*
 * Serves a local web UI and a small device-control API over HTTP GET. The constructor points the
 * server at the web-ui folder and subscribes OnGet. OnGet checks the enable-web-UI setting on
 * every request, sends paths under /v1/api/ to HandleApi and serves everything else as a static
 * file. HandleApi matches exact paths, finds devices through the id query parameter and the shared
 * DeviceWatcherService, and acts on them or on config flags. Each handled path ends by closing the
 * response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Bhaptics.Tact;
using TorviLor.Bluetooth;
using TorviLor.Utils;
using log4net;
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Net;
using WebSocketSharp.Server;

namespace TorviLor.Http
{
    class RequestHandler
    {

        private static readonly ILog Logger = LogManager.GetLogger(typeof(RequestHandler));

        private readonly HttpServer _server;

        private readonly DeviceWatcherService _deviceWatcherService;

        public RequestHandler(HttpServer server)
        {
            _server = server;
            _server.DocumentRootPath = "web-ui/";
            _server.OnGet += OnGet;
            // The service is resolved once here, so DeviceWatcherService must be registered in
            // AppCtx before this handler is built.
            _deviceWatcherService = AppCtx.Get<DeviceWatcherService>();
        }


        void OnGet(object sender, WebSocketSharp.Server.HttpRequestEventArgs e)
        {
            // The setting is read on each request with a default of true, so a change applies
            // without recreating the handler; when it is off, every path, API included, gets 404.
            var isEnableWebUi = AppCtx.Get<ConfigHelper>().GetBoolean(Constants.CONFIG_TAG, Constants.KeyIsEnableWebUi, true);
            if (!isEnableWebUi)
            {
                e.Response.StatusCode = 404;
                e.Response.Close();
                return;
            }
            
            var req = e.Request;
            var res = e.Response;

            res.ContentEncoding = Encoding.UTF8;
            res.AppendHeader("Access-Control-Allow-Origin", "*");

            Logger.Warn("Request : " + req.RawUrl);

            // RawUrl keeps the query string, so /v1/api/pair?id=5 still passes the prefix test;
            // HandleApi then matches on Url.AbsolutePath, which drops it.
            string path = req.RawUrl;
            // Only the bare root is mapped to index.html; subfolder paths are looked up as given.
            if (path == "/")
            {
                path += "index.html";
            }

            if (path.StartsWith("/v1/api/"))
            {
                HandleApi(req, res);
                return;
            }

            byte[] contents = _server.GetFile(path);
            if (contents == null)
            {
                Logger.Error("404 : " + path);
                e.Response.StatusCode = 404;
                e.Response.Close();
                return;
            }

            // Only .html and .js files get a content type; other files are sent without one.
            if (path.EndsWith(".html"))
            {
                res.ContentType = "text/html";
            }
            else if (path.EndsWith(".js"))
            {
                res.ContentType = "application/javascript";
            }

            res.WriteContent(contents);
            res.Close();
        }

        private void HandleApi(HttpListenerRequest req, HttpListenerResponse res)
        {
            res.ContentType = "application/json";
            // Comparisons are exact and case-sensitive, so a trailing slash or different case
            // falls through to the 404 at the end.
            var uriPath = req.Url.AbsolutePath;

            if (uriPath.Equals("/v1/api/devices/scanned"))
            {
                // The scanned and paired lists split the same device list on the Paired flag, so
                // each device appears in exactly one of them.
                var devices = _deviceWatcherService.GetDevices().Where(device => !device.Paired);
                RenderDevices(new List<TactosyDevice>(devices), res);
                return;
            }

            if (uriPath.Equals("/v1/api/devices/paired"))
            {
                var devices = _deviceWatcherService.GetDevices().Where(device => device.Paired);
                RenderDevices(new List<TactosyDevice>(devices), res);
                return;
            }

            if (uriPath.Equals("/v1/api/devices"))
            {
                RenderDevices(new List<TactosyDevice>(_deviceWatcherService.GetDevices()), res);
                return;
            }

            if (uriPath.Equals("/v1/api/pair"))
            {
                var device = GetDeviceFromRequestParam(req);

                // A missing device and one already paired both get 500 with "not found"; the same
                // reply covers each failed check below.
                if (device != null && !device.Paired)
                {
                    device.Pair();
                }
                else
                {
                    res.StatusCode = 500;
                    byte[] error = Encoding.UTF8.GetBytes("not found");
                    res.WriteContent(error);
                }

                res.Close();
                return;
            }


            if (uriPath.Equals("/v1/api/unpair"))
            {
                var device = GetDeviceFromRequestParam(req);

                if (device != null && device.Paired)
                {
                    device.Unpair();
                }
                else
                {
                    res.StatusCode = 500;
                    byte[] error = Encoding.UTF8.GetBytes("not found");
                    res.WriteContent(error);
                }

                res.Close();
                return;
            }

            if (uriPath.Equals("/v1/api/unpairAll"))
            {
                // Ends with an empty response whether or not any device was paired.
                foreach (var device in _deviceWatcherService.GetDevices())
                {
                    if (device.Paired)
                    {
                        device.Unpair();
                    }
                }
                res.Close();
                return;
            }


            if (uriPath.Equals("/v1/api/ping"))
            {
                var device = GetDeviceFromRequestParam(req);
                if (device != null && device.Connected == ConnectStatus.Connected)
                {
                    // The ping runs in the background, and the response is closed without waiting,
                    // so success only means the ping was started.
                    Task.Run(async () => { await device.Ping(2000); });
                }
                else
                {
                    res.StatusCode = 500;
                    byte[] error = Encoding.UTF8.GetBytes("not found");
                    res.WriteContent(error);
                }
                res.Close();
                return;
            }

            if (uriPath.Equals("/v1/api/enable"))
            {
                var device = GetDeviceFromRequestParam(req);
                // Enable and disable need a paired device, not a connected one as ping does.
                if (device != null && device.Paired)
                {
                    device.SetEnable(true);
                }
                else
                {
                    res.StatusCode = 500;
                    byte[] error = Encoding.UTF8.GetBytes("not found");
                    res.WriteContent(error);
                }
                res.Close();
                return;
            }

            if (uriPath.Equals("/v1/api/disable"))
            {
                var device = GetDeviceFromRequestParam(req);
                if (device != null && device.Paired)
                {
                    device.SetEnable(false);
                }
                else
                {
                    res.StatusCode = 500;
                    byte[] error = Encoding.UTF8.GetBytes("not found");
                    res.WriteContent(error);
                }
                res.Close();
                return;
            }

            if (uriPath.Equals("/v1/api/toggleStableConnection"))
            {
                var configHelper = AppCtx.Get<ConfigHelper>();
                // Flips the stored flag, whose default is false, and replies with an empty body.
                var isStable = configHelper.GetBoolean(Constants.CONFIG_TAG, Constants.KeyIsUseStableConnection, false);
                isStable = !isStable;
                configHelper.SetBoolean(Constants.CONFIG_TAG, Constants.KeyIsUseStableConnection, isStable);
                res.Close();
                return;
            }
            
            if (uriPath.Equals("/v1/api/stableConnection"))
            {
                var isStable = AppCtx.Get<ConfigHelper>().GetBoolean(Constants.CONFIG_TAG, Constants.KeyIsUseStableConnection, false);

                // The body is the text true or false, which is also a valid JSON literal for the
                // application/json type set above.
                byte[] buffer = Encoding.UTF8.GetBytes(isStable ? "true" : "false");
                res.WriteContent(buffer);
                
                res.Close();
                return;
            }

            if (uriPath.Equals("/v1/api/position"))
            {
                var device = GetDeviceFromRequestParam(req);

                // Only devices with more than one candidate position can be cycled.
                if (device != null && device.Paired && device.DeviceType.CandidatePositions.Count > 1)
                {
                    var canPositions = device.DeviceType.CandidatePositions;
                    // Moves to the next candidate: with [Left, Right] and current Right, index 1 +
                    // 1 = 2 wraps to 0, giving Left. A position not in the list gives FindIndex
                    // -1, so cycling starts at the first candidate.
                    var newIndex = canPositions.FindIndex(type => device.PositionType == type) + 1;

                    if (newIndex >= canPositions.Count)
                        newIndex = 0;

                    device.IsOccupied = false;
                    device.PositionType = canPositions[newIndex];
                    // The color change and ping run in the background after the response is
                    // closed; Left gets one color code and every other position gets another.
                    Task.Run(async () =>
                    {
                        if (device.PositionType == PositionType.Left)
                        {
                            await device.ChangeColor(3);
                        }
                        else
                        {
                            await device.ChangeColor(1);
                        }
                            

                        await device.Ping(500);
                    });
                }
                else
                {
                    res.StatusCode = 500;
                    byte[] error = Encoding.UTF8.GetBytes("not found");
                    res.WriteContent(error);
                }
                
                res.Close(); 
                return;
            }

            // Handles any /v1/api/ path not matched above.
            res.StatusCode = 404;
            res.Close();
        }


        /// <summary>
        /// Returns null when there is no id parameter, when it does not parse as an unsigned 64-bit
        /// number (the exception is logged), or when no device has that id.
        /// </summary>
        TactosyDevice GetDeviceFromRequestParam(HttpListenerRequest req)
        {
            try
            {
                if (req.QueryString.Contains("id"))
                {
                    var idStr = req.QueryString["id"];

                    // For example, id=42 gives 42, while id=-1 throws OverflowException and id=abc
                    // throws FormatException, both caught below.
                    var converted = Convert.ToUInt64(idStr);

                    return _deviceWatcherService.GetDevices().FirstOrDefault(device => device.Id == converted);
                }

                return null;
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message ?? "", ex);
                return null;
            }
        }

        /// <summary>
        /// Serializes the whole device list with Json.NET default settings and closes the response,
        /// so callers return right after.
        /// </summary>
        private void RenderDevices(List<TactosyDevice> tactosyDevices, HttpListenerResponse res)
        {
            var output = JsonConvert.SerializeObject(tactosyDevices);
            byte[] buffer = Encoding.UTF8.GetBytes(output);
            res.WriteContent(buffer);
            res.Close();
        }

    }
}

/*
 * Records reads and writes to console register addresses in a fixed-size ring buffer. It serves
 * that trace, screen captures and playback controls over a small HTTP server on localhost port
 * 8080. LogEvent stamps each access with the executor's frame, line and dot and stores it under a
 * lock; the listener thread reads the same buffer under that lock to build the JSON trace. Work
 * that touches Unity or the executor's playback (capture, pause, resume, stepping) is queued by
 * the listener thread and run by Update on the main thread. The component removes itself in Awake
 * unless tracing is enabled, and OnDestroy shuts the server down.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Awake, Update and OnDestroy are driven by Unity's component lifecycle, while Listen and the
/// request handlers run on a separate background thread, so every member used by both sides goes
/// through either _lock or _mainThreadActions.
/// </summary>
public class PPUTracer : MonoBehaviour
{
    /// <summary>
    /// Set only in Awake after the tracing flag is confirmed, so it stays null when the component
    /// removes itself, and LogEvent then returns without recording anything.
    /// </summary>
    public static PPUTracer Instance;
    
    /// <summary>
    /// Hand-off from the listener thread to Unity's main thread: handlers enqueue here and Update
    /// dequeues, so it must be a concurrent queue rather than a plain one.
    /// </summary>
    private ConcurrentQueue<Action> _mainThreadActions = new ConcurrentQueue<Action>();
    /// <summary>
    /// Stays null when Awake returns early, which lets OnDestroy skip the shutdown steps.
    /// </summary>
    private HttpListener _listener;
    private Thread _listenerThread;
    /// <summary>
    /// Loop flag for Listen; it is set only after the listener has started and is cleared by
    /// OnDestroy before the listener is stopped.
    /// </summary>
    private bool _running;

    /// <summary>
    /// Ring buffer of the most recent BufferSize events; once full, each new event overwrites the
    /// oldest one.
    /// </summary>
    private PPUEvent[] _buffer;
    /// <summary>
    /// Index of the next slot to write, not of the newest event; the newest event sits one slot
    /// behind it, wrapping to the end of the array.
    /// </summary>
    private int _head;
    /// <summary>
    /// Number of valid events, capped at BufferSize; together with _head it fixes the oldest event
    /// at (_head - _count + BufferSize) % BufferSize.
    /// </summary>
    private int _count;
    private const int BufferSize = 10000;
    /// <summary>
    /// Guards _buffer, _head and _count as one unit, so ServeTrace never sees _head advanced
    /// without the matching _count change made by LogEvent.
    /// </summary>
    private object _lock = new object();

    /// <summary>
    /// Maps register addresses to the names sent in the trace; any address not listed is sent as
    /// "UNKNOWN". It covers 0x2100–0x213F, 0x2180–0x2183, 0x4200–0x420D, 0x4210–0x421F, and
    /// 0x4300–0x430A through 0x4370–0x437A in steps of 0x10.
    /// </summary>
    private static readonly Dictionary<ushort, string> RegisterNames = new Dictionary<ushort, string>
    {
        { 0x2100, "INIDISP" }, { 0x2101, "OBSEL" }, { 0x2102, "OAMADDL" }, { 0x2103, "OAMADDH" },
        { 0x2104, "OAMDATA" }, { 0x2105, "BGMODE" }, { 0x2106, "MOSAIC" }, { 0x2107, "BG1SC" },
        { 0x2108, "BG2SC" }, { 0x2109, "BG3SC" }, { 0x210A, "BG4SC" }, { 0x210B, "BG12NBA" },
        { 0x210C, "BG34NBA" }, { 0x210D, "BG1HOFS" }, { 0x210E, "BG1VOFS" }, { 0x210F, "BG2HOFS" },
        { 0x2110, "BG2VOFS" }, { 0x2111, "BG3HOFS" }, { 0x2112, "BG3VOFS" }, { 0x2113, "BG4HOFS" },
        { 0x2114, "BG4VOFS" }, { 0x2115, "VMAIN" }, { 0x2116, "VMADDL" }, { 0x2117, "VMADDH" },
        { 0x2118, "VMDATAL" }, { 0x2119, "VMDATAH" }, { 0x211A, "M7SEL" }, { 0x211B, "M7A" },
        { 0x211C, "M7B" }, { 0x211D, "M7C" }, { 0x211E, "M7D" }, { 0x211F, "M7X" },
        { 0x2120, "M7Y" }, { 0x2121, "CGADD" }, { 0x2122, "CGDATA" }, { 0x2123, "W12SEL" },
        { 0x2124, "W34SEL" }, { 0x2125, "WOBJSEL" }, { 0x2126, "WH0" }, { 0x2127, "WH1" },
        { 0x2128, "WH2" }, { 0x2129, "WH3" }, { 0x212A, "WBGLOG" }, { 0x212B, "WOBJLOG" },
        { 0x212C, "TM" }, { 0x212D, "TS" }, { 0x212E, "TMW" }, { 0x212F, "TSW" },
        { 0x2130, "CGWSEL" }, { 0x2131, "CGADSUB" }, { 0x2132, "COLDATA" }, { 0x2133, "SETINI" },
        { 0x2134, "MPYL" }, { 0x2135, "MPYM" }, { 0x2136, "MPYH" }, { 0x2137, "SLHV" },
        { 0x2138, "OAMDATAREAD" }, { 0x2139, "VMDATAREADL" }, { 0x213A, "VMDATAREADH" }, { 0x213B, "CGDATAREAD" },
        { 0x213C, "OPHCT" }, { 0x213D, "OPVCT" }, { 0x213E, "STAT77" }, { 0x213F, "STAT78" },
        { 0x2180, "WMDATA" }, { 0x2181, "WMADDL" }, { 0x2182, "WMADDM" }, { 0x2183, "WMADDH" },
        { 0x4200, "NMITIMEN" }, { 0x4201, "WRIO" }, { 0x4202, "WRMPYA" }, { 0x4203, "WRMPYB" },
        { 0x4204, "WRDIVL" }, { 0x4205, "WRDIVH" }, { 0x4206, "WRDIVB" }, { 0x4207, "HTIMEL" },
        { 0x4208, "HTIMEH" }, { 0x4209, "VTIMEL" }, { 0x420A, "VTIMEH" }, { 0x420B, "MDMAEN" },
        { 0x420C, "HDMAEN" }, { 0x420D, "MEMSEL" }, { 0x4210, "RDNMI" }, { 0x4211, "TIMEUP" },
        { 0x4212, "HVBJOY" }, { 0x4213, "RDIO" }, { 0x4214, "RDDIVL" }, { 0x4215, "RDDIVH" },
        { 0x4216, "RDMPYL" }, { 0x4217, "RDMPYH" }, { 0x4218, "JOY1L" }, { 0x4219, "JOY1H" },
        { 0x421A, "JOY2L" }, { 0x421B, "JOY2H" }, { 0x421C, "JOY3L" }, { 0x421D, "JOY3H" },
        { 0x421E, "JOY4L" }, { 0x421F, "JOY4H" }, { 0x4300, "DMAP0" }, { 0x4301, "BBAD0" },
        { 0x4302, "A1T0L" }, { 0x4303, "A1T0H" }, { 0x4304, "A1B0" }, { 0x4305, "DAS0L" },
        { 0x4306, "DAS0H" }, { 0x4307, "DASB0" }, { 0x4308, "A2A0L" }, { 0x4309, "A2A0H" },
        { 0x430A, "NTRL0" }, { 0x4310, "DMAP1" }, { 0x4311, "BBAD1" }, { 0x4312, "A1T1L" },
        { 0x4313, "A1T1H" }, { 0x4314, "A1B1" }, { 0x4315, "DAS1L" }, { 0x4316, "DAS1H" },
        { 0x4317, "DASB1" }, { 0x4318, "A2A1L" }, { 0x4319, "A2A1H" }, { 0x431A, "NTRL1" },
        { 0x4320, "DMAP2" }, { 0x4321, "BBAD2" }, { 0x4322, "A1T2L" }, { 0x4323, "A1T2H" },
        { 0x4324, "A1B2" }, { 0x4325, "DAS2L" }, { 0x4326, "DAS2H" }, { 0x4327, "DASB2" },
        { 0x4328, "A2A2L" }, { 0x4329, "A2A2H" }, { 0x432A, "NTRL2" }, { 0x4330, "DMAP3" },
        { 0x4331, "BBAD3" }, { 0x4332, "A1T3L" }, { 0x4333, "A1T3H" }, { 0x4334, "A1B3" },
        { 0x4335, "DAS3L" }, { 0x4336, "DAS3H" }, { 0x4337, "DASB3" }, { 0x4338, "A2A3L" },
        { 0x4339, "A2A3H" }, { 0x433A, "NTRL3" }, { 0x4340, "DMAP4" }, { 0x4341, "BBAD4" },
        { 0x4342, "A1T4L" }, { 0x4343, "A1T4H" }, { 0x4344, "A1B4" }, { 0x4345, "DAS4L" },
        { 0x4346, "DAS4H" }, { 0x4347, "DASB4" }, { 0x4348, "A2A4L" }, { 0x4349, "A2A4H" },
        { 0x434A, "NTRL4" }, { 0x4350, "DMAP5" }, { 0x4351, "BBAD5" }, { 0x4352, "A1T5L" },
        { 0x4353, "A1T5H" }, { 0x4354, "A1B5" }, { 0x4355, "DAS5L" }, { 0x4356, "DAS5H" },
        { 0x4357, "DASB5" }, { 0x4358, "A2A5L" }, { 0x4359, "A2A5H" }, { 0x435A, "NTRL5" },
        { 0x4360, "DMAP6" }, { 0x4361, "BBAD6" }, { 0x4362, "A1T6L" }, { 0x4363, "A1T6H" },
        { 0x4364, "A1B6" }, { 0x4365, "DAS6L" }, { 0x4366, "DAS6H" }, { 0x4367, "DASB6" },
        { 0x4368, "A2A6L" }, { 0x4369, "A2A6H" }, { 0x436A, "NTRL6" }, { 0x4370, "DMAP7" },
        { 0x4371, "BBAD7" }, { 0x4372, "A1T7L" }, { 0x4373, "A1T7H" }, { 0x4374, "A1B7" },
        { 0x4375, "DAS7L" }, { 0x4376, "DAS7H" }, { 0x4377, "DASB7" }, { 0x4378, "A2A7L" },
        { 0x4379, "A2A7H" }, { 0x437A, "NTRL7" }
    };

    void Awake()
    {
        // Tracing is opt-in through the executor's flag, and it is checked first so that nothing
        // is allocated and no port is opened when it is off; this relies on
        // MasterExecutor.Instance being available when this Awake runs.
        if (!MasterExecutor.Instance.enablePPUTrace)
        {
            // Removes only this component, not its GameObject, and the removal takes effect later,
            // so the return below is what stops the rest of Awake; OnDestroy still runs afterwards
            // and finds _listener null.
            Destroy(this);
            return;
        }

        // Instance and the buffer are set up before StartServer, so the first request served by
        // the new thread, or the first LogEvent call, already finds an allocated buffer.
        Instance = this;
        _buffer = new PPUEvent[BufferSize];
        StartServer();
    }

    void Update()
    {
        // Drains every queued action each frame, in the order the handlers enqueued them; capture
        // and playback calls therefore happen at the next frame after a request, never in the
        // middle of a frame.
        while (_mainThreadActions.TryDequeue(out Action action))
        {
            // The screen-capture action catches its own exceptions, but the playback actions do
            // not; if one throws, this Update ends there and any actions still queued run on a
            // later frame.
            action();
        }
    }

    public void LogEvent(ushort address, byte value, bool isWrite)
    {
        // The early return covers calls made when tracing is disabled and Awake never set
        // Instance.
        if (Instance == null) return;

        // Position values are read at the moment of the call, so each event carries the executor's
        // frame, line and dot as they stood when the access was logged.
        MasterExecutor exec = MasterExecutor.Instance;
        PPUEvent ev = new PPUEvent
        {
            frame = exec.GetFrameNo(),
            line = exec.GetLineNo(),
            dot = exec.GetPixelNo(),
            address = address,
            value = value,
            isWrite = isWrite
        };

        lock (_lock)
        {
            // Example: with an empty buffer, five calls fill slots 0–4, leaving _head at 5 and
            // _count at 5. After 10002 calls, _head is 2 and _count stays 10000, so slots 0 and 1
            // hold the two newest events and slot 2 holds the oldest.
            _buffer[_head] = ev;
            _head = (_head + 1) % BufferSize;
            if (_count < BufferSize) _count++;
        }
    }

    private void StartServer()
    {
        try
        {
            _listener = new HttpListener();
            // The listener is bound to localhost only. If the prefix cannot be registered or Start
            // fails, the catch logs the error, _running stays false and no thread starts; the page
            // is then unreachable, but LogEvent still fills the buffer.
            _listener.Prefixes.Add("http://localhost:8080/");
            _listener.Start();
            _running = true;
            _listenerThread = new Thread(Listen);
            // A background thread does not keep the process alive when the application exits.
            _listenerThread.IsBackground = true;
            _listenerThread.Start();
            Debug.Log("PPU Tracer Server started at http://localhost:8080/");
        }
        catch (Exception e)
        {
            Debug.LogError("Failed to start PPU Tracer Server: " + e.Message);
        }
    }

    private void Listen()
    {
        while (_running)
        {
            try
            {
                // GetContext blocks until a request arrives, and requests are handled one at a
                // time on this thread, so a slow handler (ServeScreen can wait up to a second)
                // delays every request behind it.
                var context = _listener.GetContext();
                ProcessRequest(context);
            }
            catch (Exception e)
            {
                // Stopping the listener makes the blocked GetContext throw. Because OnDestroy
                // clears _running first, that shutdown exception is not logged and the loop ends;
                // any other error is logged and the loop keeps serving.
                if (_running) Debug.LogError("HTTP Listener Error: " + e.Message);
            }
        }
    }

    private void ProcessRequest(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        string path = request.Url.AbsolutePath;

        // These CORS headers are added before routing, so every reply, including 404 and 500,
        // allows calls from a page on another origin.
        response.AddHeader("Access-Control-Allow-Origin", "*");
        response.AddHeader("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
        response.AddHeader("Access-Control-Allow-Headers", "Content-Type");

        // Browser preflight requests are answered with 200 and an empty body before any route
        // runs.
        if (request.HttpMethod == "OPTIONS")
        {
            response.StatusCode = 200;
            response.Close();
            return;
        }

        try
        {
            // Routing looks only at the path: the HTTP method is not checked, so GET and POST
            // reach the same handler, and the query string is ignored, which is why the page's
            // /api/screen?t=… still matches.
            if (path == "/")
            {
                ServeFrontend(response);
            }
            else if (path == "/api/trace")
            {
                ServeTrace(response);
            }
            else if (path == "/api/screen")
            {
                ServeScreen(response);
            }
            else if (path == "/api/pause")
            {
                // The reply reports "paused" as soon as the action is queued, but the executor
                // call only runs at the next Update, so a trace fetched right away can show the
                // state from before it.
                _mainThreadActions.Enqueue(() => MasterExecutor.Instance.PauseGame());
                ServeJson(response, "{\"status\":\"paused\"}");
            }
            else if (path == "/api/resume")
            {
                _mainThreadActions.Enqueue(() => MasterExecutor.Instance.ResumeGame());
                ServeJson(response, "{\"status\":\"resumed\"}");
            }
            else if (path == "/api/step_forward")
            {
                // The page waits 200 ms after a step before it refreshes, which gives Update time
                // to run the queued step.
                _mainThreadActions.Enqueue(() => MasterExecutor.Instance.StepFrameForward());
                ServeJson(response, "{\"status\":\"stepped_forward\"}");
            }
            else if (path == "/api/step_backward")
            {
                _mainThreadActions.Enqueue(() => MasterExecutor.Instance.StepFrameBackward());
                ServeJson(response, "{\"status\":\"stepped_backward\"}");
            }
            else
            {
                // Unknown paths get 404 with an empty body.
                response.StatusCode = 404;
                response.Close();
            }
        }
        catch (Exception e)
        {
            // Any exception thrown by a handler is logged and turned into a 500 reply, so the
            // listener loop keeps running.
            Debug.LogError("PPUTracer API Error: " + e.Message);
            response.StatusCode = 500;
            response.Close();
        }
    }

    private void ServeFrontend(HttpListenerResponse response)
    {
        // The length is the byte count of the UTF-8 text, not its character count, and it is set
        // before the body is written.
        string html = GetFrontendHtml();
        byte[] buffer = Encoding.UTF8.GetBytes(html);
        response.ContentType = "text/html";
        response.ContentLength64 = buffer.Length;
        response.OutputStream.Write(buffer, 0, buffer.Length);
        response.Close();
    }

    private void ServeTrace(HttpListenerResponse response)
    {
        var exec = MasterExecutor.Instance;
        var sb = new StringBuilder();
        sb.Append("{");
        // The metadata is read outside the lock and before the events are copied, so currentFrame
        // can lag behind the newest events in the same reply.
        sb.Append("\"ntsc\":" + (exec.IsNTSC ? "true" : "false") + ",");
        sb.Append("\"overscan\":" + (exec.IsOverscan ? "true" : "false") + ",");
        // 240 with overscan, 225 without; the page draws its horizontal marker line at this row.
        sb.Append("\"vblankLine\":" + (exec.IsOverscan ? 240 : 225) + ",");
        sb.Append("\"currentFrame\":" + exec.GetFrameNo() + ",");
        sb.Append("\"events\":[");
        
        // The lock is held while the whole event list is formatted, so LogEvent calls wait until
        // the copy ends.
        lock (_lock)
        {
            int count = _count;
            int head = _head;
            // Example: with _head 2 and _count 10000, startIdx is (2 - 10000 + 10000) % 10000 = 2,
            // the oldest slot; with _head 5 and _count 5 it is 0. Events are therefore sent oldest
            // first.
            int startIdx = (head - count + BufferSize) % BufferSize;
            for (int i = 0; i < count; i++)
            {
                var ev = _buffer[startIdx];
                if (i > 0) sb.Append(",");
                
                // The address and value are written as decimal numbers; the page turns them into
                // hex for display.
                string regName = RegisterNames.ContainsKey(ev.address) ? RegisterNames[ev.address] : "UNKNOWN";
                // Short keys keep a full buffer's reply small: f frame, l line, d dot, a address,
                // v value, w write flag, n register name.
                sb.Append("{\"f\":" + ev.frame + ",\"l\":" + ev.line + ",\"d\":" + ev.dot + 
                          ",\"a\":" + ev.address + ",\"v\":" + ev.value + ",\"w\":" + (ev.isWrite ? "true" : "false") + 
                          ",\"n\":\"" + regName + "\"}");
                
                startIdx = (startIdx + 1) % BufferSize;
            }
        }
        
        sb.Append("]}");
        ServeJson(response, sb.ToString());
    }

    private void ServeScreen(HttpListenerResponse response)
    {
        // imgData is captured by the queued closure, written on the main thread and read here only
        // after the wait.
        byte[] imgData = null;
        AutoResetEvent waitEvent = new AutoResetEvent(false);
        
        _mainThreadActions.Enqueue(() => {
            try 
            {
                // The returned texture is destroyed right after encoding, so each call must hand
                // back a texture that nothing else keeps using.
                Texture2D tex = MasterExecutor.Instance.snesRenderer.GetFinalComposedTexture();
                if (tex != null)
                {
                    imgData = tex.EncodeToJPG();
                    UnityEngine.Object.Destroy(tex);
                }
            }
            catch (Exception e)
            {
                Debug.LogError("Capture Error: " + e.Message);
            }
            finally
            {
                // Set in finally, so the waiting thread is released even when the capture throws
                // or the texture is null.
                waitEvent.Set();
            }
        });

        // Waits at most one second. If Update has not drained the queue by then, imgData is still
        // null and the reply is 500. The queued capture may still run later, but its result is not
        // used; as it still sets the event, the event is disposed only once it has been set.
        if (waitEvent.WaitOne(1000)) waitEvent.Dispose();

        // imgData is null after a timeout, a null texture or a failed capture; all of these end as
        // a 500 with an empty body.
        if (imgData != null)
        {
            response.ContentType = "image/jpeg";
            response.ContentLength64 = imgData.Length;
            response.OutputStream.Write(imgData, 0, imgData.Length);
        }
        else
        {
            response.StatusCode = 500;
        }
        response.Close();
    }

    private void ServeJson(HttpListenerResponse response, string json)
    {
        // Shared by the trace and control routes: it sends the JSON as UTF-8, sets the length
        // first and closes the response, so callers must not write to it afterwards.
        byte[] buffer = Encoding.UTF8.GetBytes(json);
        response.ContentType = "application/json";
        response.ContentLength64 = buffer.Length;
        response.OutputStream.Write(buffer, 0, buffer.Length);
        response.Close();
    }

    private string GetFrontendHtml()
    {
        // The page loads the trace on open, on Refresh Data and 200 ms after a step, then fetches
        // /api/screen with a timestamp so the image is not cached; the screenshot is drawn only
        // while the selected frame is the current one. Events of the selected frame are plotted as
        // 2×2 dots at (dot, line) on a 341-wide canvas with 262 rows for NTSC and 312 otherwise:
        // green for 0x4218–0x421F, red for other writes, blue for reads. The table shows only the
        // newest 500 events, newest first.
        return @"<!DOCTYPE html>
<html>
<head>
    <title>SNES PPU/Input Tracer</title>
    <style>
        body { font-family: monospace; background: #1a1a1a; color: #eee; margin: 20px; display: flex; flex-direction: column; height: calc(100vh - 40px); overflow: hidden; }
        .controls { margin-bottom: 20px; flex-shrink: 0; }
        .vis-wrapper { display: flex; flex-direction: row; gap: 20px; flex: 1; min-height: 0; }
        #vis-container { position: relative; width: fit-content; flex-shrink: 0; }
        canvas { border: 1px solid #444; background: #000; display: block; image-rendering: pixelated; }
        #trace-list-container { flex: 1; overflow-y: auto; background: #222; border: 1px solid #444; }
        table { width: 100%; border-collapse: collapse; }
        th, td { text-align: left; padding: 4px 8px; border-bottom: 1px solid #333; font-size: 12px; white-space: nowrap; }
        tr:hover { background: #444; cursor: pointer; }
        tr.selected { background: #555 !important; border: 1px solid #fff; }
        .addr-ppu-w { color: #ff6666; }
        .addr-ppu-r { color: #6666ff; }
        .addr-input { color: #66ff66; }
        .reg-name { color: #aaa; font-style: italic; }
        #tooltip { position: absolute; background: rgba(0,0,0,0.9); padding: 5px; display: none; pointer-events: none; border: 1px solid #fff; z-index: 100; font-size: 12px; box-shadow: 0 0 10px rgba(0,0,0,0.5); }
    </style>
</head>
<body>
    <div class='controls'>
        <button onclick='pause()'>Pause</button>
        <button onclick='resume()'>Resume</button>
        <button onclick='stepBackward()'>Step Backward</button>
        <button onclick='stepForward()'>Step Forward</button>
        <button onclick='refreshData()'>Refresh Data</button>
        |
        <button onclick='prevTraceFrame()'>&lt; Trace Frame</button>
        <button onclick='nextTraceFrame()'>Trace Frame &gt;</button>
        <span id='status'>Ready</span>
    </div>
    <div class='vis-wrapper'>
        <div id='vis-container'>
            <canvas id='canvas' width='341' height='262' style='width: 682px; height: 524px;'></canvas>
            <div id='tooltip'></div>
        </div>
        <div id='trace-list-container'>
            <table id='traceTable'>
                <thead>
                    <tr><th>Frame</th><th>Line</th><th>Dot</th><th>Address</th><th>Name</th><th>Value</th><th>Op</th></tr>
                </thead>
                <tbody></tbody>
            </table>
        </div>
    </div>

    <script>
        const canvas = document.getElementById('canvas');
        const ctx = canvas.getContext('2d');
        const tableBody = document.querySelector('#traceTable tbody');
        const listContainer = document.getElementById('trace-list-container');
        const tooltip = document.getElementById('tooltip');
        let events = [];
        let metadata = { ntsc: true, overscan: false, vblankLine: 225, currentFrame: 0 };
        let selectedFrame = -1;
        let currentScreenImg = null;

        function setStatus(msg, isError = false) {
            const el = document.getElementById('status');
            el.innerText = msg;
            el.style.color = isError ? '#ff6666' : '#eee';
        }

        async function apiCall(path) {
            try {
                const res = await fetch(path, { method: 'POST' });
                if (!res.ok) throw new Error('HTTP ' + res.status);
                return await res.json();
            } catch (e) {
                setStatus('API Error: ' + e.message, true);
                throw e;
            }
        }

        async function pause() { await apiCall('/api/pause'); setStatus('Paused'); }
        async function resume() { await apiCall('/api/resume'); setStatus('Running'); }
        async function stepBackward() { await apiCall('/api/step_backward'); setTimeout(refreshData, 200); }
        async function stepForward() { await apiCall('/api/step_forward'); setTimeout(refreshData, 200); }

        function prevTraceFrame() {
            const frames = [...new Set(events.map(ev => ev.f))].sort((a,b) => a-b);
            const idx = frames.indexOf(selectedFrame);
            if (idx > 0) { selectedFrame = frames[idx-1]; render(); }
        }

        function nextTraceFrame() {
            const frames = [...new Set(events.map(ev => ev.f))].sort((a,b) => a-b);
            const idx = frames.indexOf(selectedFrame);
            if (idx !== -1 && idx < frames.length - 1) { selectedFrame = frames[idx+1]; render(); }
        }

        async function refreshData() {
            try {
                setStatus('Refreshing...');
                const res = await fetch('/api/trace');
                if (!res.ok) throw new Error('Trace fetch failed');
                const data = await res.json();
                events = data.events;
                metadata = data;

                if (selectedFrame === -1 || selectedFrame === metadata.currentFrame - 1) {
                    selectedFrame = metadata.currentFrame;
                }

                currentScreenImg = new Image();
                currentScreenImg.onload = () => {
                    render();
                    setStatus('Refreshed (' + events.length + ' events)');
                };
                currentScreenImg.src = '/api/screen?t=' + Date.now();
            } catch (e) {
                setStatus('Error: ' + e.message, true);
            }
        }

        function render() {
            const totalLines = metadata.ntsc ? 262 : 312;
            if (canvas.height !== totalLines) {
                canvas.height = totalLines;
                canvas.style.height = (totalLines * 2) + 'px';
            }

            ctx.fillStyle = '#000';
            ctx.fillRect(0, 0, canvas.width, canvas.height);
            
            ctx.strokeStyle = '#222';
            ctx.lineWidth = 1;
            ctx.beginPath();
            ctx.moveTo(0, metadata.vblankLine); ctx.lineTo(341, metadata.vblankLine);
            ctx.stroke();
            ctx.beginPath();
            ctx.moveTo(256, 0); ctx.lineTo(256, totalLines);
            ctx.stroke();

            const activeHeight = metadata.overscan ? 239 : 224;
            if (selectedFrame === metadata.currentFrame && currentScreenImg && currentScreenImg.complete) {
                ctx.drawImage(currentScreenImg, 0, 0, 256, activeHeight);
            } else {
                ctx.fillStyle = '#111';
                ctx.fillRect(0, 0, 256, activeHeight);
                ctx.fillStyle = '#555';
                ctx.font = '12px monospace';
                ctx.fillText('Frame: ' + selectedFrame, 10, 20);
            }
            
            events.filter(ev => ev.f === selectedFrame).forEach(ev => {
                ctx.fillStyle = (ev.a >= 0x4218 && ev.a <= 0x421F) ? '#00ff00' : (ev.w ? '#ff0000' : '#0000ff');
                ctx.fillRect(ev.d, ev.l, 2, 2);
            });

            updateTable();
        }

        function updateTable() {
            const displayEvents = events.slice(-500).reverse();
            tableBody.innerHTML = displayEvents.map((ev, i) => {
                const color = (ev.a >= 0x4218 && ev.a <= 0x421F) ? '#6f6' : (ev.w ? '#f66' : '#66f');
                const rowStyle = ev.f === selectedFrame ? 'background: #333;' : '';
                return '<tr id=\'row-' + i + '\' style=\'' + rowStyle + '\' onclick=\'selectRow(this, ' + i + ', ' + ev.f + ')\'>' +
                    '<td>' + ev.f + '</td>' +
                    '<td>' + ev.l + '</td>' +
                    '<td>' + ev.d + '</td>' +
                    '<td style=\'color: ' + color + '\'>$' + ev.a.toString(16).toUpperCase().padStart(4, '0') + '</td>' +
                    '<td class=\'reg-name\'>' + ev.n + '</td>' +
                    '<td>$' + ev.v.toString(16).toUpperCase().padStart(2, '0') + '</td>' +
                    '<td>' + (ev.w ? 'WR' : 'RD') + '</td>' +
                '</tr>';
            }).join('');
        }

        function selectRow(row, index, frame) {
            if (selectedFrame !== frame) { selectedFrame = frame; render(); }
            document.querySelectorAll('tr.selected').forEach(r => r.classList.remove('selected'));
            row.classList.add('selected');
        }

        canvas.onclick = (e) => {
            const rect = canvas.getBoundingClientRect();
            const x = (e.clientX - rect.left) / (rect.width / canvas.width);
            const y = (e.clientY - rect.top) / (rect.height / canvas.height);
            const displayEvents = events.slice(-500).reverse();
            let closest = null; let minDist = 4;
            for (let i = 0; i < displayEvents.length; i++) {
                const ev = displayEvents[i];
                if (ev.f !== selectedFrame) continue;
                const dist = Math.sqrt(Math.pow(ev.d - x, 2) + Math.pow(ev.l - y, 2));
                if (dist < minDist) { minDist = dist; closest = { index: i, frame: ev.f }; }
            }
            if (closest) {
                const row = document.getElementById('row-' + closest.index);
                if (row) { row.scrollIntoView({ behavior: 'smooth', block: 'center' }); selectRow(row, closest.index, closest.frame); }
            }
        };

        canvas.onmousemove = (e) => {
            const rect = canvas.getBoundingClientRect();
            const x = (e.clientX - rect.left) / (rect.width / canvas.width);
            const y = (e.clientY - rect.top) / (rect.height / canvas.height);
            const match = events.find(ev => ev.f === selectedFrame && Math.abs(ev.d - x) < 3 && Math.abs(ev.l - y) < 3);
            if (match) {
                tooltip.style.display = 'block';
                tooltip.style.left = (e.clientX - rect.left + 15) + 'px';
                tooltip.style.top = (e.clientY - rect.top + 15) + 'px';
                tooltip.innerHTML = '<b>' + match.n + '</b> ($' + match.a.toString(16).toUpperCase() + ')<br>Val: $' + match.v.toString(16).toUpperCase() + '<br>Line: ' + match.l + ' Dot: ' + match.d;
            } else { tooltip.style.display = 'none'; }
        };

        refreshData();
    </script>
</body>
</html>";
    }

    void OnDestroy()
    {
        // Cleared before the listener is stopped, so Listen treats the exception from its blocked
        // GetContext as shutdown and leaves its loop quietly.
        _running = false;
        if (_listener != null)
        {
            // Stop ends the wait in GetContext, and Close then releases the listener and its port.
            _listener.Stop();
            _listener.Close();
        }
        if (_listenerThread != null && _listenerThread.IsAlive)
        {
            // Ends the listener thread if it is still running after the listener has been stopped.
            _listenerThread.Abort();
        }
    }
}

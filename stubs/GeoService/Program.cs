/*
 * Stand-in for the HTTP geolocation service that USR730Console.GetLocation posts to. It reads the
 * form body "json=..." with one or more gsm cells, looks the first cell up in a cells file
 * (lines "countrycode operatorid lac cellid latitude longitude") and answers its position; an
 * unknown cell gets 404, a body it cannot read gets 400.
 * Usage: GeoService.exe [prefix, default http://localhost:8730/geolocation/] [cells file]
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace GeoService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Start(args.Length > 0 ? args[0] : "http://localhost:8730/geolocation/",
                args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cells.txt"));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts answering on the prefix on a background thread.
        /// </summary>
        public static void Start(string prefix, string cellsFile)
        {
            string[] cells = File.ReadAllLines(cellsFile);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    Answer(listener.GetContext(), cells);
                }
            }) { IsBackground = true }.Start();
        }

        private static void Answer(HttpListenerContext context, string[] cells)
        {
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            string answer = "";
            try
            {
                JToken cell = JObject.Parse(body.StartsWith("json=") ? body.Substring(5) : "")["gsm_cells"][0];
                string key = $"{cell["countrycode"]} {cell["operatorid"]} {cell["lac"]} {cell["cellid"]} ";
                string found = cells.FirstOrDefault(line => line.StartsWith(key));
                context.Response.StatusCode = found == null ? 404 : 200;
                if (found != null)
                {
                    string[] position = found.Substring(key.Length).Split(' ');
                    answer = $"{{\"position\": {{\"latitude\": {position[0]}, \"longitude\": {position[1]}}}}}";
                }
            }
            catch (Exception)
            {
                context.Response.StatusCode = 400;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}

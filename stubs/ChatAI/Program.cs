// Stand-in for the outside AI service behind PelsaTor's "Чат AI" panel: the real host cannot be had
// here. It is not an AI. It listens on loopback only and answers each request from what it carries:
//   text         → restates the question and counts the words of the context text sent;
//   imageanalyze → the picture's width × height and its mean brightness;
//   imagegen     → a generated picture: a gradient with the prompt's words drawn on it.
//
// Protocol (one HTTP JSON exchange per question, as the panel sends it):
//   POST <endpoint>   Content-Type: application/json   [Authorization: Bearer <key>]
//   {"model": "<entry name>", "type": "text" | "imagegen" | "imageanalyze",
//    "question": "..." (text, imageanalyze), "prompt": "..." (imagegen),
//    "context": "<text of the selected area or page>" | null, "image": "<base64 PNG>" | null}
//   → {"answer": "...", "image": "<base64 PNG>" | null, "error": null | "<message>"}
//
// Start: mono ChatAIStub.exe [port]   (port 5055 by default; http://127.0.0.1:<port>/ only).
// Every request is logged as one line on standard output.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ChatAIStub
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5055;
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.OutputEncoding = new UTF8Encoding(false);
            Console.WriteLine($"ChatAI stand-in listening on http://127.0.0.1:{port}/");

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                int status = 200;
                JObject reply;
                try
                {
                    if (context.Request.HttpMethod != "POST")
                    {
                        status = 405;
                        reply = Reply(null, null, "Ожидается POST с JSON");
                    }
                    else
                    {
                        string body;
                        using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                            body = reader.ReadToEnd();
                        reply = Answer(JObject.Parse(body));
                        if ((string)reply["error"] != null) status = 400;
                    }
                }
                catch (Exception ex)
                {
                    status = 400;
                    reply = Reply(null, null, ex.Message);
                }

                byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private static JObject Answer(JObject request)
        {
            string type = (string)request["type"];
            string model = (string)request["model"];
            string question = (string)request["question"] ?? "";
            string prompt = (string)request["prompt"] ?? "";
            string contextText = (string)request["context"] ?? "";
            string image = (string)request["image"];

            string[] words = contextText.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {type} model=\"{model}\" question=\"{question}\" prompt=\"{prompt}\" " +
                              $"context_words={words.Length} context=\"{contextText.Replace('\n', ' ').Replace('\r', ' ')}\" image={(image == null ? "нет" : "есть")}");

            switch (type)
            {
                case "text":
                    string answer = $"Вопрос: {question}; число слов в присланном тексте: {words.Length}";
                    if (words.Length > 0)
                        answer += "; первые слова: " + string.Join(" ", words.Take(5));
                    return Reply(answer, null, null);

                case "imageanalyze":
                    if (string.IsNullOrEmpty(image))
                        return Reply(null, null, "Изображение не прислано");
                    using (var ms = new MemoryStream(Convert.FromBase64String(image)))
                    using (var bmp = new Bitmap(ms))
                    {
                        return Reply($"Вопрос: {question}; изображение {bmp.Width}×{bmp.Height} пикселей, " +
                                     $"средняя яркость {MeanBrightness(bmp):0} из 255", null, null);
                    }

                case "imagegen":
                    if (string.IsNullOrWhiteSpace(prompt))
                        return Reply(null, null, "Пустой запрос на генерацию");
                    using (var bmp = Generate(prompt))
                    using (var ms = new MemoryStream())
                    {
                        bmp.Save(ms, ImageFormat.Png);
                        return Reply($"Изображение {bmp.Width}×{bmp.Height} по запросу: {prompt}",
                                     Convert.ToBase64String(ms.ToArray()), null);
                    }

                default:
                    return Reply(null, null, $"Неизвестный тип запроса: {type}");
            }
        }

        private static JObject Reply(string answer, string image, string error)
        {
            return new JObject { ["answer"] = answer, ["image"] = image, ["error"] = error };
        }

        /// <summary>
        /// Mean of 0.299 R + 0.587 G + 0.114 B over all pixels; transparent pixels count as they
        /// are stored.
        /// </summary>
        private static double MeanBrightness(Bitmap bmp)
        {
            var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
            BitmapData data = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                byte[] pixels = new byte[data.Stride * data.Height];
                Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                double sum = 0;
                for (int y = 0; y < data.Height; y++)
                {
                    int row = y * data.Stride;
                    for (int x = 0; x < data.Width; x++)
                    {
                        int i = row + x * 4; // B G R A
                        sum += 0.114 * pixels[i] + 0.587 * pixels[i + 1] + 0.299 * pixels[i + 2];
                    }
                }
                return sum / ((double)data.Width * data.Height);
            }
            finally
            {
                bmp.UnlockBits(data);
            }
        }

        /// <summary>
        /// A 512 × 256 gradient whose colours follow the prompt's character codes, with the prompt
        /// written across it.
        /// </summary>
        private static Bitmap Generate(string prompt)
        {
            int hash = prompt.Aggregate(17, (h, c) => h * 31 + c);
            Color from = Color.FromArgb(255, (hash >> 16) & 0xFF, (hash >> 8) & 0xFF, hash & 0xFF);
            Color to = Color.FromArgb(255, 255 - from.R, 255 - from.G, 255 - from.B);

            var bmp = new Bitmap(512, 256);
            using (var g = Graphics.FromImage(bmp))
            using (var brush = new LinearGradientBrush(new Rectangle(0, 0, bmp.Width, bmp.Height), from, to, 45f))
            using (var font = new Font(FontFamily.GenericSansSerif, 20, FontStyle.Bold))
            {
                g.FillRectangle(brush, 0, 0, bmp.Width, bmp.Height);
                g.DrawString(prompt, font, Brushes.White, new RectangleF(16, 16, bmp.Width - 32, bmp.Height - 32));
            }
            return bmp;
        }
    }
}

// Stand-in for the weather service that wellerel asks for the PC's location. It listens on
// http://127.0.0.1:6666/ and answers GET /weather?lat=…&lon=… with the current weather of the
// place nearest to lat/lon among the lines of places.txt, shipped beside it.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace wellerel
{
    static class Program
    {
        static void Main()
        {
            double[][] places = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "places.txt"))
                .Where(line => line.Trim().Length > 0 && !line.StartsWith("#"))
                .Select(line => line.Split(',').Select(field => double.Parse(field, CultureInfo.InvariantCulture)).ToArray())
                .ToArray();

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:6666/");
            listener.Start();
            Console.WriteLine("Weather stand-in listening on http://127.0.0.1:6666/weather");

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerResponse response = context.Response;
                string body = "";
                if (context.Request.Url.AbsolutePath != "/weather")
                {
                    response.StatusCode = 404;
                }
                else if (!TryParse(context.Request.QueryString["lat"], out double lat) || !TryParse(context.Request.QueryString["lon"], out double lon))
                {
                    response.StatusCode = 400;
                    body = "lat and lon must be numbers";
                }
                else
                {
                    double[] place = places.OrderBy(p => Distance(lat, lon, p[0], p[1])).First();
                    response.ContentType = "application/json";
                    body = string.Format(CultureInfo.InvariantCulture, "{{\"current\":{{\"temp_c\":{0},\"condition\":{{\"code\":{1}}}}}}}", place[2], place[3]);
                }

                byte[] bytes = Encoding.UTF8.GetBytes(body);
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
        }

        static bool TryParse(string text, out double value)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// The haversine of the central angle between two points, which grows with their distance.
        /// </summary>
        static double Distance(double lat1, double lon1, double lat2, double lon2)
        {
            double toRadians = Math.PI / 180;
            double dLat = Math.Sin((lat2 - lat1) * toRadians / 2);
            double dLon = Math.Sin((lon2 - lon1) * toRadians / 2);
            return dLat * dLat + Math.Cos(lat1 * toRadians) * Math.Cos(lat2 * toRadians) * dLon * dLon;
        }
    }
}

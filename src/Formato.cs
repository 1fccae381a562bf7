/*
 * Holds the launcher's network and display helpers. Http builds every request with a fixed user
 * agent and timeouts, then reads the response as UTF-8 text, as a byte array, or streams it into a
 * file. Text and byte reads ask for gzip or deflate decompression, while the file download keeps
 * the raw body. Formato turns byte counts, file counts, remaining seconds and error messages into
 * short English strings.
 */
using System;
using System.Net;
using System.Globalization;
using System.IO;
using System.Text;

namespace DrateVio
{
    // Peticiones HTTP del launcher.
    internal static class Http
    {
        public static HttpWebRequest Peticion(string url)
        {
            HttpWebRequest q = (HttpWebRequest)WebRequest.Create(url);
            q.UserAgent = "DrateVioLauncher/" + Programa.VERSION;
            // Timeout limits getting the response to 30 s. ReadWriteTimeout limits each read on
            // the response stream to 60 s.
            q.Timeout = 30000;
            q.ReadWriteTimeout = 60000;
            q.KeepAlive = true;
            return q;
        }

        public static string Texto(string url)
        {
            HttpWebRequest q = Peticion(url);
            q.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            using (WebResponse r = q.GetResponse())
            using (StreamReader s = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
                return s.ReadToEnd();
        }

        public static byte[] Bytes(string url)
        {
            HttpWebRequest q = Peticion(url);
            q.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            using (WebResponse r = q.GetResponse())
            using (Stream s = r.GetResponseStream())
            using (MemoryStream m = new MemoryStream())
            {
                s.CopyTo(m);
                return m.ToArray();
            }
        }

        public static void Archivo(string url, string destino)
        {
            // No automatic decompression here, so the file holds exactly the bytes sent.
            // FileMode.Create truncates any existing file.
            using (WebResponse r = Peticion(url).GetResponse())
            using (Stream s = r.GetResponseStream())
            using (FileStream f = new FileStream(destino, FileMode.Create))
                s.CopyTo(f);
        }
    }

    internal static class Formato
    {
        public static string Bytes(long b)
        {
            if (b < 1024) return b + " B";
            // Thresholds are powers of 1024. For example, 1536000 bytes is 1536000 / 1048576 =
            // 1.46, which prints as "1.5 MB".
            if (b < 1048576) return (b / 1024d).ToString("0", CultureInfo.InvariantCulture) + " KB";
            if (b < 1073741824) return (b / 1048576d).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
            return (b / 1073741824d).ToString("0.00", CultureInfo.InvariantCulture) + " GB";
        }

        public static string Archivos(int n)
        {
            return n.ToString("N0", CultureInfo.InvariantCulture) + (n == 1 ? " file" : " files");
        }

        public static string Tiempo(long segundos)
        {
            if (segundos < 60) return "less than a minute left";
            if (segundos < 3600) return "about " + (segundos / 60) + " min left";
            // Integer division drops remainders: 3725 s gives 1 h and 125 / 60 = 2 min.
            return "about " + (segundos / 3600) + " h " + (segundos % 3600 / 60) + " min left";
        }

        public static string Corto(string s)
        {
            if (s == null) return "";
            // Line breaks become spaces so the text fits one status line. Past 110 characters it
            // keeps 107 and adds three dots, which again totals 110.
            s = s.Replace("\r", " ").Replace("\n", " ");
            if (s.Length <= 110) return s;
            return s.Substring(0, 107) + "...";
        }
    }
}

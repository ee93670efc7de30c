/*
 * Turns typed activation keys into a canonical form, derives a hashed machine identifier, and
 * talks to an activation server over form POSTs. It accepts a returned license only after checking
 * its RSA signature. Activate and Check both go through Call, which tries each server address in
 * order and hands any license/sign pair to Parse. Parse verifies the signature, then splits the
 * payload and requires it to name this product and this computer. Save writes that same payload
 * and signature as two lines, and Load reads them back through Parse, so a license on disk is
 * verified again on every load. The machine identifier is computed once and cached in a static
 * field shared by Parse and Call.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace ArbatBell
{
    /// <summary>Информация о действующей лицензии.</summary>
    public class LicenseInfo
    {
        /// <summary>
        /// Key, Machine and the two dates come from payload fields 1–4 as split by Parse, while
        /// Payload and Sign are kept verbatim so Save can write them back unchanged.
        /// </summary>
        public string Key = "";
        public string Machine = "";
        public DateTime Activated;   // дата активации
        public DateTime Expires;     // дата окончания (день включительно)
        public string Payload = "";  // точно та строка, за которой стоит подпись
        public string Sign = "";

        /// <summary>
        /// Only dates are compared, so when Expires equals today this is still false, and it turns
        /// true on the following day.
        /// </summary>
        public bool Expired { get { return DateTime.Today > Expires.Date; } }

        /// <summary>Сколько дней осталось (0, если уже просрочена).</summary>
        public int DaysLeft { get { return Math.Max(0, (int)(Expires.Date - DateTime.Today).TotalDays); } }

        /// <summary>
        /// For a four-block key only the third block is hidden, e.g. ABCD-EFGH-JKLM-NPQR shows as
        /// ABCD-EFGH-****-NPQR; a key of any other shape is returned as it is.
        /// </summary>
        public string MaskedKey
        {
            get
            {
                string[] p = Key.Split('-');
                if (p.Length != 4) return Key;
                return p[0] + "-" + p[1] + "-****-" + p[3];
            }
        }
    }

    /// <summary>Ответ сервера на запрос активации или проверки.</summary>
    public class ApiResult
    {
        public string Status = "error"; // статус от сервера, либо bad_key / error / network
        public string Message = "";     // уже готовый текст для пользователя
        public LicenseInfo License;     // проверенная и привязанная к этой машине лицензия
        public bool NetworkError;       // связь с сервером не установлена
    }

    /// <summary>Общая часть активации.</summary>
    public static class LicenseCore
    {
        public const string Product = "ArbatBell";
        public const string FileName = "license.dat";
        /// <summary>
        /// Call tries these in array order and moves to the next one only when the previous one
        /// gave no response containing a status.
        /// </summary>
        readonly static string[] Servers = { "https://symelor.example/api/", "http://symelor.example/api/" };

        public const string BuyUrl = "https://symelor.example/contact.php?product=ArbatBell";

        // Открытый ключ проверки подписей лицензий.
        const string PublicKeyXml =
            "<RSAKeyValue><Modulus>3G/aL/AuUYpy+mQz2xtOmtdylpFcxGkdmeJJpknneJptHoXnFQ7T" +
            "1qqqkBze6ULtum2t+4LkvJIp3WgTnHto546JQMFF4XcHvD2V3OrtsEDUJVvJk6s4nWiH402f52HR" +
            "BpaNchxB+j9CQVpW7esdQOdKa1kIHyb/B2hR25vy+G+h0TqIU88lU5fTkwRIv+WBW88xJ8+1mM4M" +
            "yCz0V3Rkb0XiD7PoCFpleJH6WNRY+YHVV6YPFJtj/vlZUxs1Nx3YiqQ24cLvCIB8FUdEfiIA5eqL" +
            "lVzdM1HhUiPhEWQqpvmBR1ex5UFJakjsN+iEohqGOfDRXwTl6Tk4gJpB0ItYSw==</Modulus>" +
            "<Exponent>AQAB</Exponent></RSAKeyValue>";

        const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        /// <summary>
        /// Null until the first MachineId call, then reused for the rest of the process.
        /// </summary>
        static string machineId;

        // ---------------- ключ и его формат ----------------

        /// <summary>Приводит ввод к виду AAAA-AAAA-AAAA-AAAA (заглавные буквы и цифры, четыре блока по четыре знака).
        /// Возвращает пустую строку, если после отбрасывания лишнего получилось не 16 знаков.</summary>
        public static string NormalizeKey(string s)
        {
            // Separators and other non-alphanumeric characters are dropped rather than rejected,
            // e.g. " abcd efgh-jklm_npqr " becomes ABCD-EFGH-JKLM-NPQR; null is treated as empty.
            var sb = new StringBuilder();
            string up = (s ?? "").ToUpperInvariant();
            for (int i = 0; i < up.Length; i++)
            {
                char c = up[i];
                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) sb.Append(c);
            }
            // Exactly 16 kept characters are required, so 15 or 17 both give "", which callers
            // treat as an invalid key.
            if (sb.Length != 16) return "";
            string key = sb.ToString();
            return key.Substring(0, 4) + "-" + key.Substring(4, 4) + "-" + key.Substring(8, 4) + "-" + key.Substring(12, 4);
        }

        /// <summary>Похоже ли сочетание символов на корректный ключ активации (без обращения к базе сервера).</summary>
        public static bool LooksLikeKey(string s)
        {
            // An empty result means the input did not hold exactly 16 letters and digits.
            string k = NormalizeKey(s);
            if (k.Length == 0) return false;
            // Dashes are removed so that only the 16 key characters are checked against Alphabet.
            string a = k.Replace("-", "");
            for (int i = 0; i < a.Length; i++)
                if (Alphabet.IndexOf(a[i]) < 0) return false;
            return true;
        }

        // ---------------- идентификатор компьютера ----------------

        /// <summary>Идентификатор машины: имя компьютера плюс серийный номер тома диска Windows.
        /// Лицензия привязана к нему.</summary>
        public static string MachineId()
        {
            if (machineId != null) return machineId;
            // The serial stays 0 if the volume query throws, and the identifier then rests on the
            // machine name alone.
            uint serial = 0;
            try
            {
                // The root of the system directory, e.g. C:\ for C:\Windows\system32, selects the
                // Windows volume.
                string root = Path.GetPathRoot(Environment.SystemDirectory);
                uint maxLen, flags;
                GetVolumeInformation(root, new StringBuilder(261), 261, out serial, out maxLen, out flags, new StringBuilder(261), 261);
            }
            catch { }
            // The name is upper-cased so that a change in case alone gives the same identifier,
            // and the serial is written as eight hex digits, e.g. 0x1A2B becomes 00001A2B.
            string raw = "ArbatBell|" + Environment.MachineName.ToUpperInvariant() + "|" + serial.ToString("X8");
            using (var sha = SHA1.Create())
            {
                // SHA-1 yields 20 bytes, so the identifier is 40 uppercase hex characters, which
                // Parse compares case-insensitively with the payload's third field.
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                var sb = new StringBuilder();
                foreach (byte b in h) sb.Append(b.ToString("X2"));
                machineId = sb.ToString();
            }
            return machineId;
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern bool GetVolumeInformation(string root, StringBuilder name, int nameSize, out uint serial,
            out uint maxLen, out uint flags, StringBuilder fs, int fsSize);

        // ---------------- проверка подписи и строк лицензии ----------------

        public static bool VerifySign(string payload, string signB64)
        {
            try
            {
                // Bad Base64, a key load error or a verification exception all land in the catch
                // and count as an invalid signature.
                byte[] sig = Convert.FromBase64String(signB64);
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PublicKeyXml);
                    using (var sha = SHA1.Create())
                        return rsa.VerifyData(Encoding.UTF8.GetBytes(payload), sha, sig);
                }
            }
            catch { return false; }
        }

        /// <summary>Разбирает строку лицензии и проверяет подпись и привязку к этой машине.</summary>
        public static LicenseInfo Parse(string payload, string sign)
        {
            // A missing payload or signature returns null before any cryptographic work.
            if (string.IsNullOrEmpty(payload) || string.IsNullOrEmpty(sign)) return null;
            // The signature is checked before any field of the payload is relied on.
            if (!VerifySign(payload, sign)) return null;
            // The expected shape is product|key|machine|activated|expires, exactly five fields.
            string[] p = payload.Split('|');
            if (p.Length != 5 || p[0] != Product) return null;
            if (!string.Equals(p[2], MachineId(), StringComparison.OrdinalIgnoreCase)) return null; // лицензия с другого компьютера
            DateTime act, exp;
            // An exact yyyy-MM-dd format with the invariant culture keeps parsing independent of
            // regional settings.
            if (!DateTime.TryParseExact(p[3], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out act)) return null;
            if (!DateTime.TryParseExact(p[4], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out exp)) return null;
            return new LicenseInfo { Key = p[1], Machine = p[2], Activated = act, Expires = exp, Payload = payload, Sign = sign };
        }

        // ---------------- файл лицензии ----------------

        /// <summary>Сохраняет строку лицензии в файл (license.dat): сначала строка для проверки, затем её подпись.</summary>
        public static void Save(string dir, LicenseInfo li)
        {
            Directory.CreateDirectory(dir);
            // Payload goes on the first line and Sign on the second, the order Load reads them in;
            // the encoding writes no byte-order mark.
            File.WriteAllText(Path.Combine(dir, FileName), li.Payload + "\r\n" + li.Sign + "\r\n", new UTF8Encoding(false));
        }

        /// <summary>Читает и проверяет лицензию с диска; null — файла нет, он повреждён или лицензия с другого компьютера.</summary>
        public static LicenseInfo Load(string dir)
        {
            try
            {
                string path = Path.Combine(dir, FileName);
                if (!File.Exists(path)) return null;
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                if (lines.Length < 2) return null;
                // Trim drops stray whitespace; an unreadable file, a bad signature or a license
                // for another computer all end as null.
                return Parse(lines[0].Trim(), lines[1].Trim());
            }
            catch { return null; }
        }

        /// <summary>Забывает лицензию на этом компьютере.</summary>
        public static void Delete(string dir)
        {
            // Any failure to delete is ignored here.
            try { File.Delete(Path.Combine(dir, FileName)); } catch { }
        }

        // ---------------- связь с сервером активации ----------------

        // https требует TLS, который в старых Windows по умолчанию выключен
        static void EnableModernTls()
        {
            try
            {
                // This setting is process-wide; if the runtime rejects the combined flags, the
                // fallback enables only TLS 1.0.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                    SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch { try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls; } catch { } }
        }

        /// <summary>
        /// Connection and read/write timeouts of 15 seconds each bound the wait on an unreachable
        /// server before Call moves to the next one.
        /// </summary>
        class TimedClient : WebClient
        {
            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest r = base.GetWebRequest(address);
                r.Timeout = 15000;
                var http = r as HttpWebRequest;
                if (http != null) http.ReadWriteTimeout = 15000;
                return r;
            }
        }

        static ApiResult Call(string method, string key, string version)
        {
            EnableModernTls();
            var form = new NameValueCollection();
            // Check does not validate the key first, so a malformed key is sent here as "".
            form["key"] = NormalizeKey(key);
            form["machine"] = MachineId();
            form["pc"] = Environment.MachineName;
            form["version"] = version ?? "";
            form["product"] = Product;

            var result = new ApiResult();
            string lastError = "";
            foreach (string server in Servers)
            {
                byte[] resp = null;
                try
                {
                    using (var wc = new TimedClient())
                    {
                        wc.Encoding = Encoding.UTF8;
                        resp = wc.UploadValues(server + method, "POST", form);
                    }
                }
                catch (WebException ex)
                {
                    // сервер отвечает ошибкой кодом 4xx — ответ есть, читаем его (иначе дошли бы до «нет интернета»)
                    var h = ex.Response as HttpWebResponse;
                    // A 4xx body is read like a normal reply so the server's status and message
                    // reach the user, while 5xx errors and connection failures leave resp null and
                    // move on to the next server.
                    if (h != null && (int)h.StatusCode >= 400 && (int)h.StatusCode < 500)
                    {
                        try
                        {
                            using (var s = h.GetResponseStream())
                            using (var ms = new MemoryStream())
                            {
                                var buf = new byte[4096]; int n;
                                while ((n = s.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, n);
                                resp = ms.ToArray();
                            }
                        }
                        catch { }
                    }
                    // Only failures that yielded no body are recorded, so the network message
                    // carries the error from the last server tried.
                    if (resp == null) lastError = ex.Message;
                }
                catch (Exception ex) { lastError = ex.Message; }

                if (resp == null) continue;

                var dict = new Dictionary<string, string>();
                string body = Encoding.UTF8.GetString(resp);
                // Each line splits at its first '=' so values may contain '='; lines without '='
                // or starting with it are skipped, Trim removes the \r of CRLF, and a repeated
                // name keeps its last value.
                foreach (string line in body.Split('\n'))
                {
                    int i = line.IndexOf('=');
                    if (i > 0) dict[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                }
                string status, message;
                // A reply without a status is treated like an unreachable server, and the next
                // address is tried.
                if (!dict.TryGetValue("status", out status)) { lastError = "Неожиданный ответ сервера"; continue; }
                result.Status = status;
                result.Message = dict.TryGetValue("message", out message) ? message : "";
                string payload, sign;
                if (dict.TryGetValue("license", out payload) && dict.TryGetValue("sign", out sign))
                {
                    // A license is taken only when both license and sign are present, and a failed
                    // Parse overrides the server's own status.
                    result.License = Parse(payload, sign);
                    if (result.License == null) { result.Status = "error"; result.Message = "Ответ сервера не прошёл проверку подписи."; }
                }
                // The first reply that has a status ends the loop, even when that status is an
                // error.
                return result;
            }
            // This is reached only when no server gave a reply containing a status.
            result.NetworkError = true;
            result.Status = "network";
            result.Message = "Нет связи с сервером активации (symelor.example). Проверьте подключение к интернету.\r\n" + lastError;
            return result;
        }

        /// <summary>Активирует ключ на этом компьютере.</summary>
        public static ApiResult Activate(string key, string version)
        {
            // Activate screens the key locally before any network call, while Check sends it
            // straight to the server.
            if (!LooksLikeKey(key))
                return new ApiResult { Status = "bad_key", Message = "Ключ введён неверно. Он выглядит так: ABEL-XXXX-XXXX-XXXX" };
            return Call("activate.php", key, version);
        }

        /// <summary>Проверяет ключ на сервере.</summary>
        public static ApiResult Check(string key, string version)
        {
            return Call("check.php", key, version);
        }
    }
}

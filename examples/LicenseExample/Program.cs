/*
 * Console demo of LicenseCore. It normalizes and checks the key from the first argument, prints
 * the machine ID and any saved license from the folder in the second argument, then sends an
 * activation request and a check request.
 */
using System;
using ArbatBell;

namespace LicenseExample
{
    /// <summary>Пример: LicenseExample.exe КЛЮЧ [папка с license.dat]</summary>
    static class Program
    {
        static void Main(string[] args)
        {
            string key = args.Length > 0 ? args[0] : "";
            string dir = args.Length > 1 ? args[1] : ".";
            Console.WriteLine("Ключ:            " + LicenseCore.NormalizeKey(key) + (LicenseCore.LooksLikeKey(key) ? " (похож на настоящий)" : " (введён неверно)"));
            Console.WriteLine("Компьютер:       " + LicenseCore.MachineId());
            // Load returns null when there is no usable license file, and that is printed as no
            // license.
            LicenseInfo li = LicenseCore.Load(dir);
            Console.WriteLine("Лицензия:        " + (li == null ? "нет" : li.MaskedKey + " до " + li.Expires.ToString("yyyy-MM-dd") + ", осталось дней: " + li.DaysLeft));
            ApiResult a = LicenseCore.Activate(key, "1.0");
            Console.WriteLine("Активация:       " + a.Status + " — " + a.Message);
            ApiResult c = LicenseCore.Check(key, "1.0");
            Console.WriteLine("Проверка:        " + c.Status + " — " + c.Message);
        }
    }
}

/*
 * Writes non-empty messages to standard output, and writes errors to standard error as "[Error]"
 * followed by the error, "|" and the parameter.
 */
using System;

namespace TWDSetup
{
    public static class Logger
    {
        public static void Log(string log)
        {
            if (!string.IsNullOrEmpty(log))
            {
                Console.WriteLine(log);
            }
        }

        public static void Error(string error, string param, bool sendBI = false)
        {
            Console.Error.WriteLine("[Error]" + error + "|" + param);
        }
    }
}

/*
 * Writes each release message to standard output as one line.
 */
using System;

namespace Cyralio
{
    public class CCommonSDApi
    {
        public static void WriteReleaseString(string message)
        {
            Console.WriteLine(message);
        }
    }
}

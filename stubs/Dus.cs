// Stand-in for the maker's Dus library: only the members the DMMIMAINTENANCE module calls.
using System;

namespace Ixvera.Proglibs.Dus
{
    public static class Dus {
        public static void Assert(bool condition, string message) {
            Assert(condition, message, null);
        }
        public static void Assert(bool condition, string message, string category) {
            if(!condition) {
                throw new InvalidOperationException(message);
            }
        }

        /// <summary>
        /// Writes the message to standard error and throws, so the caller's side stops.
        /// </summary>
        public static void Fatal(string message) {
            Fatal(message, null);
        }
        public static void Fatal(string message, string category) {
            Console.Error.WriteLine(category == null ? message : category + ": " + message);
            throw new InvalidOperationException(message);
        }
    }
}

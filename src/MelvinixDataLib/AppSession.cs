/*
 * Who is using Melvinix: the host program sets UserName at login; until then it is the Windows
 * user the program runs as.
 */
using System;

namespace MelvinixDataLib
{
    public static class AppSession
    {
        public static string UserName { get; set; } = Environment.UserName;
    }
}

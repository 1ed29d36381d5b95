/*
 * Stand-in for SmClientWinApiHooks.dll, the registry API hooks that the add-in attaches from the
 * integrating application's folder. It hooks nothing: it says on the console when it is attached
 * and disposed.
 */
using System;

namespace SpeechMagic.InterActive.SmClientWinApiHooks
{
    public class RegAll
    {
        public void Attach()
        {
            Console.WriteLine("RegAll attached");
        }

        public void Dispose()
        {
            Console.WriteLine("RegAll disposed");
        }
    }
}

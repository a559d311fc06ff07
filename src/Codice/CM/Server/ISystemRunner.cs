/*
 * Declares startup, with an option to initialize on a separate thread and a callback that stops
 * the main loop, plus CleanUp.
 */
using System;

namespace Codice.CM.Server
{
    public interface ISystemRunner
    {
        void Init(bool bInitInSeparateThread, Action stopMainLoop);
        void CleanUp();
    }
}

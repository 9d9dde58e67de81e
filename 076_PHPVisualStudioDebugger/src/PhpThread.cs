/*
 * Represents one debuggee thread and caches its stack frames. Each step or resume command first
 * drops the cached frames and then forwards the request with the thread's Id to the process, so
 * Frames stays null until a new list is assigned.
 */
using System.Collections.Generic;

namespace PHP.VisualStudio.Debugger {
    internal class PhpThread
    {
        private readonly BaseProcess _process;
        private IReadOnlyList<PhpStackFrame> _frames;

        internal PhpThread(BaseProcess process, int identity, bool isWorkerThread)
        {
            this.Id = identity;
            this.Name = string.Empty;
            this.IsWorkerThread = isWorkerThread;
            // Process is null when the given process is not a PhpProcess, while _process keeps the
            // original for sending commands.
            this.Process = process as PhpProcess;
            _process = process;
        }

        public void StepInto()
        {
            // Clearing before the command is sent keeps frames from the previous stop from being
            // read after execution moves on.
            InvalidateFrames();
            _process.SendStepInto(Id);
        }

        public void StepOver()
        {
            InvalidateFrames();
            _process.SendStepOver(Id);
        }

        public void StepOut()
        {
            InvalidateFrames();
            _process.SendStepOut(Id);
        }

        public void Resume()
        {
            InvalidateFrames();
            _process.SendResumeThread(Id);
        }

        public bool IsWorkerThread { get; }

        private void InvalidateFrames()
        {
            _frames = null;
        }

        public IReadOnlyList<PhpStackFrame> Frames
        {
            get
            {
                return _frames;
            }

            set
            {
                _frames = value;
            }
        }

        public PhpProcess Process { get; }
        public string Name { get; }
        internal int Id { get; }
    }

    
}

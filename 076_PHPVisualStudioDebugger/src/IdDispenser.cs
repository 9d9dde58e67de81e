/*
 * Hands out small integer ids under one lock, reusing freed ids last-in first-out before growing
 * the counter.
 */
using System.Collections.Generic;

namespace PHP.VisualStudio.Debugger {
    internal class IdDispenser {
        private readonly List<int> _freedInts = new List<int>();
        private int _curValue;

        public int Allocate() {
            lock(this) {
                if (_freedInts.Count > 0) {
                    int ret = _freedInts[_freedInts.Count - 1];
                    _freedInts.RemoveAt(_freedInts.Count - 1);
                    return ret;
                }

                return _curValue++;
            }
        }

        public void Free(int id) {
            lock(this) {
                // Freeing the newest id shrinks the counter instead; with ids 0 to 2 out, Free(2)
                // sets it back to 2.
                if (id + 1 == _curValue) {
                    _curValue--;
                } else {
                    _freedInts.Add(id);
                }
            }
        }
    }
}

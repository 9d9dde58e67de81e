/*
 * Runs a callback over every source item in parallel and gathers the results the callbacks report
 * into one shared, growable array, returning how many were stored. Each report claims the next
 * slot with an atomic counter. A lock guards growth, and a version counter that is odd during a
 * resize lets a writer detect a store that may have gone into a replaced array and redo it. The
 * caller's buffer is the starting array, or a pooled one of 16 slots when it is null, and on
 * return it points at the final array.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Renvilia.PHP.CodeSense.Collections
{
    public sealed class ParallelCollect
    {
        public static int Invoke<TSource, TResult>(IEnumerable<TSource> source, ref TResult[] buffer, Action<TSource, long, Action<TResult>> body)
        {
            // Starts at -1 so the first Interlocked.Increment hands out slot 0; if no result is
            // reported it stays -1 and the returned count is 0.
            int idx = -1;
            TResult[] array = buffer ?? ArrayPool<TResult>.Shared.Rent(16);
            object lockObj = new object();
            int version = 0;
            System.Action<TResult> addfunc = (TResult item) =>
            {
                int myIdx = Interlocked.Increment(ref idx);
                var arr = Volatile.Read(ref array);
                if (myIdx >= arr.Length)
                {
                    lock (lockObj)
                    {
                        Interlocked.Increment(ref version); // odd = modifying
                        arr = Volatile.Read(ref array);
                        if (myIdx >= arr.Length)
                        {
                            // Doubles the length, or jumps straight to the claimed slot if that is
                            // larger: a length-16 array reached by slot 16 becomes 32. Slots are
                            // filled in claim order, not in source order.
                            int newSize = Math.Max(arr.Length * 2, myIdx + 1);
                            var newArr = new TResult[newSize];
                            Array.Copy(arr, 0, newArr, 0, arr.Length);
                            Volatile.Write(ref array, newArr);
                            arr = newArr;
                        }
                        Interlocked.Increment(ref version); // even = stable
                    }
                }
                // Lock-free path with validation
                while (true)
                {
                    int v1 = Volatile.Read(ref version);
                    if ((v1 & 1) != 0) // odd = modifying
                    {
                        Thread.SpinWait(1);
                        continue;
                    }
                    arr[myIdx] = item;
                    int v2 = Volatile.Read(ref version);
                    if ((v2 & 1) != 0) // version changed during write
                    {
                        Thread.SpinWait(1); // wait for resize to complete
                        arr = Volatile.Read(ref array); // reload in case it changed
                        continue; // retry write to new array
                    }
                    // Check array wasn't replaced
                    var currentArr = Volatile.Read(ref array);
                    if (currentArr != arr) // resize happened
                    {
                        arr = currentArr; // use new array
                        continue; // retry write
                    }
                    break;
                }
            };
            Parallel.ForEach(source, (item, state, index) => body.Invoke(item, index, addfunc));
            int count = idx + 1;
            buffer = array;
            return count;
        }
    }
}

/*
 * Tests the GetRootPackageAsync extension against a hand-written controller. A root package that
 * is already there is returned at once, and a missing one is awaited until FinishedRefresh fires.
 * A refresh that finishes between the read and the subscription still ends the wait, and
 * cancelling gives null. HasSubscribers lets each test check that the handler has been detached
 * again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.Composer;
using Xunit;

namespace Renvilia.Tests.Composer
{
    public class ComposerControllerExtensionsTests
    {
        sealed class RootPackage : IRootPackage { }

        sealed class Controller : IComposerController
        {
            IRootPackage root;

            /// <summary>A package whose refresh finishes right after the next read, which still sees the old one.</summary>
            public IRootPackage Late;

            public IRootPackage RootPackage
            {
                get
                {
                    var read = root;
                    // Takes the old value first and then runs Refresh with the late package once.
                    // The caller gets the old value, yet FinishedRefresh has already fired before
                    // it could subscribe.
                    if (Late != null) { var late = Late; Late = null; Refresh(late); }
                    return read;
                }
                set => root = value;
            }

            public event EventHandler FinishedRefresh;
            public event EventHandler CommandStarted;
            public event EventHandler<ComposerLogEventArgs> OutputLogged, ErrorLogged;
            public event EventHandler<ComposerExceptionEventArgs> ExceptionLogged;
            public event EventHandler<ComposerCommandCompletedEventArgs> CommandCompleted;
            public Renvilia.PHP.Composer.Commands.IComposerCommander CreateComposerCommander() => throw new NotSupportedException();
            public void Dispose() { }

            /// <summary>
            /// True while any FinishedRefresh handler is attached.
            /// </summary>
            public bool HasSubscribers => FinishedRefresh != null;

            public void Refresh(IRootPackage root)
            {
                // The package is set before the event is raised, so a handler that reads
                // RootPackage sees the new one.
                RootPackage = root;
                FinishedRefresh?.Invoke(this, EventArgs.Empty);
            }
        }

        [Fact]
        public async Task ReadRootPackageIsReturnedAtOnce()
        {
            var root = new RootPackage();
            var controller = new Controller { RootPackage = root };

            Assert.Same(root, await controller.GetRootPackageAsync());
            Assert.False(controller.HasSubscribers);
        }

        [Fact]
        public async Task MissingRootPackageIsAwaitedUntilTheRefreshFinishes()
        {
            var controller = new Controller();
            var pending = controller.GetRootPackageAsync();

            // With no package the task stays pending and has subscribed to FinishedRefresh.
            Assert.False(pending.IsCompleted);
            Assert.True(controller.HasSubscribers);

            var root = new RootPackage();
            controller.Refresh(root);

            Assert.Same(root, await pending);
            // Once the refresh has ended the wait, the handler is gone again.
            Assert.False(controller.HasSubscribers);
        }

        [Fact]
        public async Task RefreshFinishingRightAfterTheReadEndsTheWait()
        {
            var root = new RootPackage();
            // The root is null but Late is set, so the first read returns null and fires the
            // refresh within the same call.
            var controller = new Controller { Late = root };
            var pending = controller.GetRootPackageAsync();

            // The task completes at once with the late package, even though its event fired before
            // any handler was attached.
            Assert.True(pending.IsCompleted);
            Assert.Same(root, await pending);
        }

        [Fact]
        public async Task CancelledWaitGivesNull()
        {
            var controller = new Controller();
            using var cts = new CancellationTokenSource();
            var pending = controller.GetRootPackageAsync(cts.Token);

            // Cancelling with no refresh ends the wait with null, and the handler must be
            // detached.
            cts.Cancel();

            Assert.Null(await pending);
            Assert.False(controller.HasSubscribers);
        }
    }
}

/*
 * Wraps a PublishTask for the given nodes and starts its publish method on a pool thread through
 * the one-argument ProcessWorkItem, so no completion callback is queued back to the UI thread.
 */
using Renvilia.VisualStudio.Shell;
using System;
using System.Collections.Generic;

namespace PHP.Publish
{
    class PublishTaskExecutor : RemoteTaskExecutor
    {
        #region Private Member Fields
        private PublishTask _publishTask;
        #endregion

        #region Constructor
        public PublishTaskExecutor(List<VsHierarchyItem> nodeList)
            : base(new PublishTask(nodeList))
        {
            // The base constructor stores the PublishTask built in the initializer, so this cast
            // yields that same object.
            _publishTask = (PublishTask)_task;
        }

        #endregion

        #region Remote Operation
        public void Execute()
        {
            _publishTask.ProcessWorkItem(new Action(_publishTask.PublishSelection));
        }
        #endregion
    }
}

using System;
using System.Linq;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Collections.Generic.Extensions;
using OpcLabs.BaseLib.Navigation;
using OpcLabs.BaseLib.OperationModel;
using OpcLabs.EasyOpc.UA.Sdk.PubSub.Configuration;

namespace UADemoPublisher.OperationModel
{
    /// <summary>
    /// Delegate of a PubSub configuration change.
    /// </summary>
    internal delegate void PubSubOperationEventHandler(object sender, PubSubOperationEventArgs e);

    /// <summary>
    /// Contains data for PubSub configuration operation events.
    /// </summary>
    internal class PubSubOperationEventArgs : OperationEventArgs
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="operationResult">Operation result.</param>
        public PubSubOperationEventArgs(OperationResult operationResult)
            : base(operationResult.PassThroughNonNull(nameof(operationResult)))
        {
        }

        /// <summary>
        /// Path of the configuration (branch) of this event.
        /// </summary>
        public BrowsePath ConfigurationPath
        {
            get
            {
                // Levels run from root to leaf in this order. Each is null when its object is
                // unset.
                var levelNames = new[]
                {
                    "PublishSubscribe",
                    this.PubSubConnection?.Data.Name,
                    this.WriterGroup?.Data.Name,
                    this.DataSetWriter?.Data.Name,
                };
                // Keep entries up to and including the last non-null name, so a trailing unset
                // level does not end the path. With only a connection set, the path is
                // "PublishSubscribe", then the connection name. A null between set levels stays in
                // the path. If all three are null, lastIndex is 1 and the path is just
                // "PublishSubscribe".
                var lastIndex = levelNames.LastIndexOf(s => s != null) + 1;
                return new BrowsePath(levelNames.Take(lastIndex));
            }
        }

        /// <summary>
        /// PubSub Connection that is/was changed.
        /// </summary>
        public PubSubConnection PubSubConnection { get; set; }

        /// <summary>
        /// WriterGroup that is/was changed.
        /// </summary>
        public WriterGroup WriterGroup { get; set; }

        /// <summary>
        /// DataSetWriter that is/was changed.
        /// </summary>
        public DataSetWriter DataSetWriter { get; set; }
    }
}

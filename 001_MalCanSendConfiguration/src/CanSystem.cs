using CALVETIX.IPEmotion.Acquisition.MalApi;
using System.Collections.Generic;
using System.Linq;

namespace CanSend
{
    /// <summary>
    /// Represents a CAN system in the Sensor Configuration UI.
    /// This class is instantiated for each CAN System that the user creates in the UI.
    /// The package CanSend.Configuration must be compiled as a DLL which is then imported in the Sensor Configuration UI.
    /// The new extension can then be used from the Sensor Configuration UI directly for MAL files
    /// that were opened or created within this configuration tool.
    /// </summary>
    public class CanSystem : IMalNodeExtension
    {
        /// <summary>
        /// Data that is relevant for individual MAL node instances. Note that this POCO class is instantiated once for each
        /// node the user creates in the UI. Therefore, a member can only store data for its own packet/module/bus.
        /// Shared data, needs to be maintained in the next higher hierarchy level extensions managing child nodes.
        /// </summary>
        private IMalNode malNode;

        /// <summary>
        /// Called after the user interactively created this node and assigned this extension to it.
        /// Try to select a meaningful default, or prepare settings that wait for user information.
        /// </summary>
        public void InitAfterUserCreate()
        {
        }

        /// <summary>
        /// Registers the node. The extension is fully loaded.
        /// Additional activation requiring other modules may be performed.
        /// </summary>
        public void InitAfterLoad()
        {
        }

        /// <summary>
        /// Should unregister the node. Called when the node is about to be
        /// permanently removed by user (not sensor).
        /// </summary>
        public void CleanupBeforeUserDelete()
        {
        }

        /// <summary>
        /// Gets or sets the linked node. This implements IMalNodeExtension.MalNode.
        /// </summary>
        public IMalNode MalNode
        {
            get { return this.malNode; }
            // The UI assigns the node; CheckConfiguration reads its ChildExtensionList, so it must
            // be set before any check runs.
            set { this.malNode = value; }
        }

        /// <summary>
        /// This callback is called when the parameter value for the active flag is changed.
        /// </summary>
        /// <param name="newValue">The new value of the parameter.</param>
        /// <returns>
        /// Null or empty when there is no error. Otherwide it returns an error message that should be
        /// shown to the user as error message.
        /// </returns>
        public string OnActiveChanged(object newValue)
        {
            // Any change of the active flag triggers a full recheck of this system and its
            // children.
            CheckConfiguration();

            // The empty string tells the UI there is no error; results of the check are never
            // passed back through this return value.
            return string.Empty;
        }

        /// <summary>
        /// Clears the status.
        /// </summary>
        protected void ClearStatus()
        {
        }

        /// <summary>
        /// Verifies the node configuration.
        /// </summary>
        protected void VerifyNodeConfiguration()
        {
            this.ClearStatus();
        }

        /// <summary>
        /// Checks the module parameter settings for validity.
        /// </summary>
        public void CheckConfiguration()
        {
            List<IMalNodeExtension> listOfChildNodes = null;
            // This node is verified before its children, so its own status is handled first on
            // every check.
            this.VerifyNodeConfiguration();

            // Check all children of this node:
            listOfChildNodes = this.MalNode.ChildExtensionList;
            // A system with no child list skips the loop; only its own verification runs then.
            if (listOfChildNodes != null)
            {
                foreach (IMalNodeExtension iMalNodeExtension in listOfChildNodes)
                {
                    CanSendConnectorCan desiredNode = iMalNodeExtension as CanSendConnectorCan;
                    // Each child runs its own check, so one call on the system rechecks every
                    // direct child in list order.
                    desiredNode.CheckConfiguration();
                }
            }
        }
    }
}

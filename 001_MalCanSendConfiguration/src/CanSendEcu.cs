using CALVETIX.IPEmotion.Acquisition.MalApi;
using CALVETIX.Export.CanDB;

namespace CanSend
{
    /// <summary>
    /// Extension for a single ECU node that adds no state of its own and only passes connector
    /// checks on to its parent extension.
    /// </summary>
    public class CanSendEcu : IMalNodeExtension, ICheckCanConnectorConfiguration
    {
        private IMalNode malNode;

        /// <summary>
        /// Initializes a newly user created object after it has been added to the system tree and is now completely initialized.
        /// This function is also called for demo (example) objects after they have been added to the system tree.
        /// </summary>
        public void InitAfterUserCreate()
        {
        }

        /// <summary>
        /// Initializes a newly user created or loaded object after loading the configuration. 
        /// This function is only called for loaded objects after the loading process and not for objects loaded as examples.
        /// </summary>
        public void InitAfterLoad()
        {
        }

        /// <summary>
        /// Called when functions of MalConfigurationExtension are needed but the Extension is empty or displays the wrong
        /// type, e.g. Mal.InsertNodeByConfiguration expects a type at the position passed to BuildNodeExtension.
        /// This function is called just before the CleanupBeforeUserDelete function of the extension is called.
        /// This function is not called for automatically generated modules. They do not exist anymore when the server is shut down
        /// and are specially treated in the Acquisition Service.
        /// </summary>
        public void CleanupBeforeUserDelete()
        {
        }

        /// <summary>
        /// Property to access the MalNode associated with this Extension.
        /// </summary>
        public IMalNode MalNode
        {
            get { return malNode; }
            set { malNode = value; }
        }

        public void CheckCanConnectorConfiguration()
        {
            // MalNode must be assigned before this is called. If the parent extension does not
            // implement ICheckCanConnectorConfiguration, the call does nothing.
            ICheckCanConnectorConfiguration protocol = malNode.ParentExtension as ICheckCanConnectorConfiguration;
            if (protocol != null)
            {
                protocol.CheckCanConnectorConfiguration();
            }
        }
    }
}

using CALVETIX.IPEmotion.Acquisition.MalApi;
using System;
using System.Collections.Generic;
namespace CanSend
{
    /// <summary>
    /// Configuration-level extension. Its checks reach only child extensions that are CanSystem.
    /// Other child types are skipped.
    /// </summary>
    public class CanSendConfiguration : IMalConfigurationExtensionV4
    {
        private const UInt16 STATUS_INFORMATION = 0;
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
            // Loaded trees get their statuses rebuilt here. Example objects never reach this call,
            // so they are not checked.
            CheckConfiguration();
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

        /// <summary>
        /// Called before GetHardwareInfo is called to detect hardware modules.
        /// </summary>
        public void PreDetectHardware()
        {
            
        }

        /// <summary>
        /// Called after GetHardwareInfo is called to detect hardware modules.
        /// </summary>
        public void PostDetectHardware()
        {
        }

        /// <summary>
        /// Called before InitHardware is called.
        /// </summary>
        public void PreInitHardware()
        {
            // Statuses are recomputed from the current configuration just before InitHardware
            // runs.
            CheckConfiguration();
        }

        /// <summary>
        /// Called after InitHardware was successfully called.
        /// </summary>
        public void PostInitHardware()
        {

        }

        /// <summary>
        /// Called before ResetHardware is called.
        /// </summary>
        public void PreResetHardware()
        {
        }

        /// <summary>
        /// Called after ResetHardware was successfully called.
        /// </summary>
        public void PostResetHardware()
        {

        }

        /// <summary>
        /// Called before SyncHardware is called.
        /// </summary>
        public void PreSyncHardware()
        {
        }

        /// <summary>
        /// Called after SyncHardware was successfully called.
        /// </summary>
        public void PostSyncHardware()
        {

        }

        /// <summary>
        /// Called before ExitHardware is called.
        /// </summary>
        public void PreExitConfiguration()
        {

        }

        /// <summary>
        /// Called after ExitHardware was successfully called.
        /// </summary>
        public void PostExitConfiguration()
        {

        }

        /// <summary>
        /// Called before StartAcquisition is called.
        /// </summary>
        public void PreStartAcquisition()
        {

        }

        /// <summary>
        /// Called after StartAcquisition was successfully called.
        /// </summary>
        public void PostStartAcquisition()
        {

        }

        /// <summary>
        /// Called before StopAcquisition is called.
        /// </summary>
        public void PreStopAcquisition()
        {
        }

        /// <summary>
        /// Called after StopAcquisition was successfully called.
        /// </summary>
        public void PostStopAcquisition()
        {

        }

        /// <summary>
        /// Extension can build up links to some other node type or extension. A reference to the node is handed over.
        /// This function must check the type of the node itself.
        /// </summary>
        /// <param name="sourceNode">Reference to the node.</param>
        /// <param name="channelCrossReference">Interface to manipulate the links for a channel, see the <see cref="IMalChannelCrossReference"/>.</param>
        public void BuildCrossReference(IMalNode sourceNode, IMalChannelCrossReference channelCrossReference)
        {

        }

		/// <summary>
		/// This node is verified before its children. A null child list verifies only this node and
		/// checks no children.
		/// </summary>
		public void CheckConfiguration()
		{
		    List<IMalNodeExtension> childExtensionList = null;
            // Clear status information.
            VerifyNodeConfiguration();
			childExtensionList = MalNode.ChildExtensionList;
			if( childExtensionList != null)
			{
				foreach( IMalNodeExtension extension in childExtensionList)
				{
					// The "as" cast yields null for any child that is not a CanSystem, so those
					// children are passed over.
					CanSystem canSystem = extension as CanSystem;
					if (canSystem != null)
					{
                        canSystem.CheckConfiguration();
					}
				}
			}
		}

        protected void ClearStatus()
        {
        }

        /// <summary>
        /// The status is cleared first so a later check starts from an empty state. ClearStatus has
        /// no body here.
        /// </summary>
        protected void VerifyNodeConfiguration()
        {
            ClearStatus();
        }
    }
}

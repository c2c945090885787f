namespace CanSend
{
    using System;
    using System.Collections.Generic;

    using CALVETIX.Export.CanDB;
    using CALVETIX.Shared.Base;
    using CALVETIX.Shared.Types;
    using CALVETIX.IPEmotion.Acquisition.MalApi;
    using CanSend.Configuration;

    /// <summary>
    /// Export enumeration
    /// </summary>
    internal enum ImportExportType
    {
        /// <summary>
        /// CanDB export
        /// </summary>
        CanDb,

        /// <summary>
        /// new extended XML cand
        /// </summary>
        XmlCanDb
    };

    /// <summary>
    /// Interface of message 
    /// </summary>
    public interface ICanSendMessage : IMalNodeExtension
    {
        /// <summary>
        /// Can identifier of message
        /// </summary>
        UInt32 CanID { get;}

        /// <summary>
        /// Active flag (must be set to TRUE, that message is going to be sent or is ready for export)
        /// </summary>
        bool Active { get; }

        /// <summary>
        /// Status of parent active flag (active flag of task manager)
        /// </summary>
        bool ParentActive { get; }

        /// <summary>
        /// Status for overlapping can id
        /// </summary>
        UInt16 StatusIdCanIdConflict { get; }
    }

    /// <summary>
    /// Internal check contract that takes no arguments and returns nothing, so any outcome must
    /// surface through the implementer's own state or exceptions.
    /// </summary>
    internal interface ICheckCanConnectorConfiguration
    {
        void CheckCanConnectorConfiguration();
    }

    /// <summary>
    /// Same argument-free, void shape as the connector check, but for the general configuration.
    /// </summary>
    internal interface ICheckConfiguration
    {
        void CheckConfiguration();
    }

    /// <summary>
    /// Unlike the two check contracts, this one extends IMalNodeExtension.
    /// </summary>
    internal interface IGenerateCanDbMessageList :
        IMalNodeExtension
    {
        /// <summary>
        /// The map is keyed by UInt32, the same type as ICanSendMessage.CanID.
        /// </summary>
        IEnumerable<CanMessage> GenerateCanDbMessageList(IMalConnectorCan canConnector, Dictionary<UInt32, CanMessage> messageMap);
    }

    internal interface IGetUsedCanIds
    {
        /// <summary>
        /// Get current used channel for autoincrement function
        /// </summary>
        /// <returns>List of 29 bit can id</returns>
        List<UInt32> GetUsedCanIds(object objectToBeSkipped);
    }
       
    /// <summary>
    /// Interface for access to internal message list
    /// </summary>
    internal interface ICanSendMessageList : IMalNodeExtension
    {

        /// <summary>
        /// Returns a List rather than an IEnumerable, so callers get a mutable collection type.
        /// </summary>
        List<ICanSendMessage> GetMessageList();

    }

}

/*
 * Presents a CAN-database message node as a sendable CAN message. It gives other code the node's
 * CAN identifier and tells whether the node and its chain of ancestors are active. It also clears
 * the CAN-ID-conflict status when the configuration is checked. Activity changes and connector
 * checks are passed up to the parent node's extension, so the enclosing connector can check itself
 * again. Every member apart from the empty lifecycle hooks, the MalNode accessor and CanID reads
 * malNode, so MalNode must be assigned before they are used.
 */
using System;

using CALVETIX.IPEmotion.Acquisition.MalApi;
using CALVETIX.Shared.Base;

namespace CanSend
{
public class CanSendMessageCanDb: IMalNodeExtension, ICheckConfiguration, ICanSendMessage, ICheckCanConnectorConfiguration
{
    public const ushort STATUS_INFORMATION = 0;
    /// <summary>
    /// Status id that ClearStatus removes from the node and that StatusIdCanIdConflict reports to
    /// callers.
    /// </summary>
    public const ushort STATUS_ERROR_CAN_ID_CONFLICT = 1;
    /// <summary>
    /// Set by the host through MalNode; CanID tolerates it being null, but Active, ParentActive,
    /// ClearStatus and CheckCanConnectorConfiguration dereference it.
    /// </summary>
    private IMalNode malNode = null;

    #region Implementation of IMalNodeExtension

    public void InitAfterUserCreate()
    {
    }

    public void InitAfterLoad()
    {
    }

    public void CleanupBeforeUserDelete()
    {
    }

    public IMalNode MalNode
    {
        get { return malNode; }
        set { malNode = value; }
    }
    #endregion

    #region Implementation of ICanSendMessage
    public UInt16 StatusIdCanIdConflict
    {
        get
        {
            return STATUS_ERROR_CAN_ID_CONFLICT;
        }
    }

    public UInt32 CanID
    {
        get
        {
            IMalMessageCanDb messageCanDb = malNode as IMalMessageCanDb;
            if (messageCanDb != null)
            {
                return messageCanDb.CanID;
            }

            // Sentinel used when the node is not a CAN-database message, including when malNode is
            // null, because the as-cast then yields null.
            return UInt32.MaxValue;
        }
    }

    public Boolean Active
    {
        get
        {
            return malNode.Active;
        }
    }

    /// <summary>
    /// True only if the first five ancestors each exist and are active and the sixth exists and is
    /// active. For example, an inactive grandparent stops the walk and returns false, and so does a
    /// missing fourth-level ancestor.
    /// </summary>
    public Boolean ParentActive
    {
        get
        {
            Boolean parentActive = false;
            IMalNode grandgrandgrandgrandgrandgrandParent = null;
            IMalNode grandgrandgrandgrandgrandParent = null;
            IMalNode grandgrandgrandgrandParent = null;
            IMalNode grandgrandgrandParent = null;
            IMalNode grandgrandParent = null;
            IMalNode grandParent = null;
            IMalNode parent = null;

            parent = malNode.ParentMalNode;
            if (parent != null && parent.Active)
            {
                grandParent = parent.ParentMalNode;
                if (grandParent != null && grandParent.Active)
                {
                    grandgrandParent = grandParent.ParentMalNode;
                    if (grandgrandParent != null && grandgrandParent.Active)
                    {
                        grandgrandgrandParent = grandgrandParent.ParentMalNode;
                        if (grandgrandgrandParent != null && grandgrandgrandParent.Active)
                        {
                            grandgrandgrandgrandParent = grandgrandgrandParent.ParentMalNode;
                            if (grandgrandgrandgrandParent != null && grandgrandgrandgrandParent.Active)
                            {
                                grandgrandgrandgrandgrandParent = grandgrandgrandgrandParent.ParentMalNode;
                                if (grandgrandgrandgrandgrandParent != null && grandgrandgrandgrandgrandParent.Active)
                                {
                                    grandgrandgrandgrandgrandgrandParent = grandgrandgrandgrandgrandParent.ParentMalNode;
                                    if (grandgrandgrandgrandgrandgrandParent != null)
                                    {
                                        // Only at the sixth level does the ancestor's Active value
                                        // itself become the result; the levels below act only as
                                        // gates.
                                        parentActive = grandgrandgrandgrandgrandgrandParent.Active;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return parentActive;
        }
    }
    #endregion

    #region Verification

    protected void ClearStatus()
    {
        MalNode.RemoveStatus(STATUS_ERROR_CAN_ID_CONFLICT);
    }

    protected void VerifyNodeConfiguration()
    {
        ClearStatus();
    }
    #endregion Verification

    #region Implementation of ICheckConfiguration
    public void CheckConfiguration()
    {
        VerifyNodeConfiguration();
    }
    #endregion

    /// <summary>
    /// newValue is ignored; the empty string is returned after asking the connector to recheck its
    /// configuration.
    /// </summary>
    public String OnActiveChanged(Object newValue)
    {
        CheckCanConnectorConfiguration();
        return String.Empty;
    }//OnActiveChanged()

    //ICheckCanConnectorConfiguration
    public void CheckCanConnectorConfiguration()
    {
        // Forwards to the parent's extension, which in turn forwards further up. The chain stops
        // silently at the first ancestor whose extension does not implement the interface.
        ICheckCanConnectorConfiguration parentExtension = malNode.ParentExtension as ICheckCanConnectorConfiguration;
        if (parentExtension != null)
        {
            parentExtension.CheckCanConnectorConfiguration();
        }
    }//CheckCanConnectorConfiguration()
}//CLASS CanSendMessageCanDb()
}

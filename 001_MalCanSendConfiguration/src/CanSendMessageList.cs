/*
 * Represents a message-list node whose lifecycle hooks do nothing. Its only behaviour is to pass
 * connector configuration checks up to the parent node's extension, so a change made below the
 * list reaches the connector.
 */
using CALVETIX.IPEmotion.Acquisition.MalApi;

namespace CanSend
{
public class CanSendMessageList: IMalNodeExtension, ICheckCanConnectorConfiguration
{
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

    //ICheckCanConnectorConfiguration
    public void CheckCanConnectorConfiguration()
    {
        // No check is made if the parent's extension does not implement
        // ICheckCanConnectorConfiguration.
        ICheckCanConnectorConfiguration parentExtension = malNode.ParentExtension as ICheckCanConnectorConfiguration;
        if (parentExtension != null)
        {
            parentExtension.CheckCanConnectorConfiguration();
        }
    }//CheckCanConnectorConfiguration()
}//CLASS CanSendMessageList
}

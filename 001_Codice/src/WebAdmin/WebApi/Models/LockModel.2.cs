namespace WebAdmin.WebApi.Models
{
    /// <summary>
    /// Both enums use implicit values. LockOrder.Name and LockStatusModel.Retained are each 0 and
    /// therefore the default.
    /// </summary>
    public enum LockOrder
    {
        Name,
        Date,
    }

    public enum LockStatusModel
    {
        Retained,
        Locked,
    }
}

namespace Dacryptero.DB.Creation
{
    /// <summary>
    /// A database unlocked on one connection, with its key, so that another account can be added.
    /// </summary>
    public class UnlockedDBInfo
    {
        public DBSingleController Controller { get; }

        public byte[] Key { get; }

        public UnlockedDBInfo(DBSingleController controller, byte[] key)
        {
            this.Controller = controller;
            this.Key = key;
        }
    }
}

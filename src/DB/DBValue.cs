namespace Dacryptero.DB
{
    /// <summary>
    /// A value together with the database it came from.
    /// </summary>
    public readonly struct DBValue<T>
    {
        public DBSingleController Source { get; }

        public T Value { get; }

        public DBValue(DBSingleController source, T value)
        {
            this.Source = source;
            this.Value = value;
        }
    }
}

/*
 * Contract for one migration step applied to an open LiteDB database, given its configuration and
 * a confidentiality flag.
 */
using LiteDB;

namespace Dacryptero.DB.Migration
{
    public interface IMigrator
    {
        void Migrate(LiteDatabase database, DBConfig config, bool confidential);
    }
}

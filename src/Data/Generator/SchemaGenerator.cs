/*
 * Builds a large synthetic schema for testing. It creates a chain of 25 linked roles with one
 * extra role on its end, then a chain of 1000 roles with one extra role on its end. Each role that
 * gets attributes receives one per SchemaAttributeType plus an extra MultiLine one.
 */
using Dacryptero.Data.Schema;

namespace Dacryptero.Data.Generator
{
    public class SchemaGenerator
    {
        public SchemaFile GenerateFile(string localPath)
        {
            SchemaFile file = new(localPath, "/internal/schemas/large-test.json");

            this.GenerateRolesForFile(file);

            // Runs after all roles are added, so the combined view covers the whole set.
            file.UpdateCombinedRoles();
            
            return file;
        }

        void GenerateRolesForFile(SchemaFile file)
        {
            // q1_r0 -> q1_r1 -> .... -> q1_r24
            string root = this.GenerateLongRoleQueue(file, "q1", null, 25);

            // Only the 25 q1 roles exist at this point, so the 1000 q2 roles get no attributes.
            foreach (var role in file.Roles)
            {
                this.GenerateRoleAttributes(role);
            }


            SchemaRole role25 = new("many attributes", false, root);
            this.GenerateRoleAttributes(role25);
            file.Roles.Add(role25);


            root = this.GenerateLongRoleQueue(file, "q2", null, 1000);

            SchemaRole role1000 = new("long queue", false, root);
            this.GenerateRoleAttributes(role1000);
            file.Roles.Add(role1000);
        }

        string GenerateLongRoleQueue(SchemaFile file, string prefix, string? root, int queueLength)
        {
            // prefix_r0 -> prefix_r1 -> .... -> final_root

            for (int i = 0; i < queueLength; i++)
            {
                string curName = prefix + "_r" + i;

                file.Roles.Add(new SchemaRole(curName, true, root));

                root = curName;
            }

            // Returns the name of the last role created; with a length of 0 and no root, it
            // returns a name that was never added.
            return root ?? prefix + "_r0";
        }

        void GenerateRoleAttributes(SchemaRole role)
        {
            var values = Enum.GetValues<SchemaAttributeType>();

            foreach (var type in values)
            {
                role.Attributes.Add(role.Name + "_a" + type, new SchemaAttribute(type, false, true));
            }

            role.Attributes.Add(role.Name + "_b" + SchemaAttributeType.MultiLine, new SchemaAttribute(SchemaAttributeType.MultiLine, true, true));
        }
    }
}

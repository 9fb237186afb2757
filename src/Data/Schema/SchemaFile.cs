namespace Dacryptero.Data.Schema
{
    public class SchemaFile
    {
        public string LocalPath { get; }

        public string Path { get; }

        public List<SchemaRole> Roles { get; } = new();

        /// <summary>
        /// Every role that isn't abstract, with its own attributes and those of every parent up its chain.
        /// </summary>
        public Dictionary<string, SchemaRole> CombinedRoles { get; } = new();

        public SchemaFile(string localPath, string path)
        {
            this.LocalPath = localPath;
            this.Path = path;
        }

        public void UpdateCombinedRoles()
        {
            var byName = this.Roles.ToDictionary(x => x.Name);
            this.CombinedRoles.Clear();

            foreach (var role in this.Roles.Where(x => !x.Abstract))
            {
                SchemaRole combined = new(role.Name, false, role.Parent);
                // walks the chain in a loop, since the chains can be long
                for (SchemaRole? cur = role; cur != null; cur = cur.Parent != null ? byName.GetValueOrDefault(cur.Parent) : null)
                {
                    foreach (var (key, attr) in cur.Attributes)
                        combined.Attributes.TryAdd(key, attr);
                }
                this.CombinedRoles[role.Name] = combined;
            }
        }
    }

    public class SchemaRole
    {
        public string Name { get; }

        public bool Abstract { get; }

        public string? Parent { get; }

        public Dictionary<string, SchemaAttribute> Attributes { get; } = new();

        public SchemaRole(string name, bool @abstract, string? parent)
        {
            this.Name = name;
            this.Abstract = @abstract;
            this.Parent = parent;
        }
    }

    public class SchemaAttribute
    {
        public SchemaAttributeType Type { get; }

        public bool Protected { get; }

        public bool History { get; }

        public SchemaAttribute(SchemaAttributeType type, bool @protected, bool history)
        {
            this.Type = type;
            this.Protected = @protected;
            this.History = history;
        }
    }

    public static class SchemaCollection
    {
        /// <summary>
        /// The schemas by their path, which a database names as its RoleSchema.
        /// </summary>
        public static Dictionary<string, SchemaFile> Schemas { get; } = new();
    }
}

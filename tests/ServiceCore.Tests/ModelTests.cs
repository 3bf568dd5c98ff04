using System.Collections.Generic;
using System.Data.Entity.Core.Mapping;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using System.Linq;
using ServiceCore;
using Xunit;

public class ModelTests
{
    // A ConnectionString setting for a database login; port 1 refuses at once, and nothing here opens it.
    const string ConnStr = "metadata=res://*/Model.csdl|res://*/Model.ssdl|res://*/Model.msl;provider=System.Data.SqlClient;"
                         + "provider connection string=\"data source=127.0.0.1,1;initial catalog=Rfid;integrated security=True\"";

    [Fact]
    public void ShippedModelMapsTheLoginTablesOntoTheClasses()
    {
        var asm = typeof(ServiceEntities).Assembly;
        var ws = new MetadataWorkspace(new[] { "res://*/Model.csdl", "res://*/Model.ssdl", "res://*/Model.msl" }, new[] { asm });
        ws.LoadFromAssembly(asm);

        var container = ws.GetEntityContainer("ServiceEntities", DataSpace.CSpace);
        Assert.Equal(new[] { "auth_Login", "auth_LoginRoles", "auth_RoleType" }, container.BaseEntitySets.OfType<EntitySet>().Select(s => s.Name).OrderBy(n => n));
        var errors = new List<EdmSchemaError>();
        ((StorageMappingItemCollection)ws.GetItemCollection(DataSpace.CSSpace)).GenerateViews(errors);
        Assert.Empty(errors);

        // O-C mapping: each conceptual type against its class, properties and navigation properties alike.
        var objects = (ObjectItemCollection)ws.GetItemCollection(DataSpace.OSpace);
        foreach (var type in new[] { typeof(auth_Login), typeof(auth_LoginRoles), typeof(auth_RoleType) })
        {
            var ospace = ws.GetItem<EntityType>(type.FullName, DataSpace.OSpace);
            Assert.Equal(type, objects.GetClrType(ospace));
            Assert.Equal(type.GetProperties().Select(p => p.Name).OrderBy(n => n), ws.GetEdmSpaceType(ospace).Members.Select(m => m.Name).OrderBy(n => n));
        }

        // The context DB.GenContext makes, and the login and roles that DB.checkUser and DB.LoadRoles read, as SQL.
        using (var ctx = new ServiceEntities(ConnStr))
        {
            var sql = ctx.auth_Login.Where(x => x.Login.ToUpper() == "ADMIN").SelectMany(x => x.auth_LoginRoles.Select(r => r.auth_RoleType.Name)).ToString();
            Assert.Contains("UPPER([Extent1].[Login])", sql);
            Assert.Contains("[dbo].[auth_RoleType]", sql);
        }
    }
}

/*
 * Entity Framework 6 context for a database-first model: it exposes the three auth tables as sets
 * and wraps each stored function as a method. Each wrapper turns its arguments into named
 * ObjectParameters, using a typed parameter with no value for a null argument so the function
 * receives a database null. It then runs the function through the underlying ObjectContext.
 * Wrappers returning int give ExecuteFunction's affected-row count, and the others return an
 * ObjectResult whose columns map by name onto the matching _Result class.
 */
namespace ServiceCore
{
using System;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Core.Objects;

public class ServiceEntities : DbContext
{
    /// <summary>
    /// Accepts either a full connection string or a "name=..." reference; DB passes its ConnStr
    /// here.
    /// </summary>
    public ServiceEntities(string ConnStr)
        : base(ConnStr)
    {
    }

    /// <summary>
    /// Resolves the connection string named ServiceEntities from the application configuration.
    /// </summary>
    public ServiceEntities()
        : base("name=ServiceEntities")
    {
    }

    protected override void OnModelCreating(DbModelBuilder modelBuilder)
    {
        // Throwing here stops Entity Framework from building the model from code, so the model
        // must come from the mapping metadata that the connection string names.
        throw new UnintentionalCodeFirstException();
    }

    /// <summary>
    /// Login rows, which DB queries for credential checks and for loading roles.
    /// </summary>
    public virtual DbSet<auth_Login> auth_Login { get; set; }
    /// <summary>
    /// Login-to-role links; DB reaches them through auth_Login.auth_LoginRoles.
    /// </summary>
    public virtual DbSet<auth_LoginRoles> auth_LoginRoles { get; set; }
    /// <summary>
    /// Role types, which DB.RolesModifyInDb keeps in step with the Check enum.
    /// </summary>
    public virtual DbSet<auth_RoleType> auth_RoleType { get; set; }

    /// <summary>
    /// res comes from the caller and is passed through unchanged; if the function fills it as an
    /// output, its Value can be read after this returns.
    /// </summary>
    public virtual int park_web_AuthGet(string login, string password, ObjectParameter res)
    {
        var loginParameter = login != null ?
            new ObjectParameter("login", login) :
            new ObjectParameter("login", typeof(string));

        var passwordParameter = password != null ?
            new ObjectParameter("password", password) :
            new ObjectParameter("password", typeof(string));

        return ((IObjectContextAdapter)this).ObjectContext.ExecuteFunction("park_web_AuthGet", loginParameter, passwordParameter, res);
    }

    public virtual ObjectResult<park_web_CarsExceedGet_Result> park_web_CarsExceedGet(Nullable<System.DateTime> dateStart, Nullable<System.DateTime> dateEnd, Nullable<int> stoppingTimeHour)
    {
        // A null date or hour becomes a typed parameter with no value, which reaches the function
        // as a database null.
        var dateStartParameter = dateStart.HasValue ?
            new ObjectParameter("DateStart", dateStart) :
            new ObjectParameter("DateStart", typeof(System.DateTime));

        var dateEndParameter = dateEnd.HasValue ?
            new ObjectParameter("DateEnd", dateEnd) :
            new ObjectParameter("DateEnd", typeof(System.DateTime));

        var stoppingTimeHourParameter = stoppingTimeHour.HasValue ?
            new ObjectParameter("StoppingTimeHour", stoppingTimeHour) :
            new ObjectParameter("StoppingTimeHour", typeof(int));

        // The returned ObjectResult can be enumerated only once, so callers that read it twice
        // should copy it with ToList first.
        return ((IObjectContextAdapter)this).ObjectContext.ExecuteFunction<park_web_CarsExceedGet_Result>("park_web_CarsExceedGet", dateStartParameter, dateEndParameter, stoppingTimeHourParameter);
    }

    public virtual ObjectResult<park_web_CarsInGet_Result> park_web_CarsInGet(Nullable<int> stoppingTimeHour)
    {
        // Passing null sends StoppingTimeHour as a database null.
        var stoppingTimeHourParameter = stoppingTimeHour.HasValue ?
            new ObjectParameter("StoppingTimeHour", stoppingTimeHour) :
            new ObjectParameter("StoppingTimeHour", typeof(int));

        return ((IObjectContextAdapter)this).ObjectContext.ExecuteFunction<park_web_CarsInGet_Result>("park_web_CarsInGet", stoppingTimeHourParameter);
    }

    public virtual ObjectResult<park_web_CarsOutGet_Result> park_web_CarsOutGet()
    {
        // Takes no parameters; result columns map by name onto park_web_CarsOutGet_Result.
        return ((IObjectContextAdapter)this).ObjectContext.ExecuteFunction<park_web_CarsOutGet_Result>("park_web_CarsOutGet");
    }

    public virtual ObjectResult<park_web_ClientActivityGet_Result> park_web_ClientActivityGet(Nullable<int> clientID, Nullable<System.DateTime> dateStart, Nullable<System.DateTime> dateFinish)
    {
        // All three filters are optional and are sent as database nulls when null.
        var clientIDParameter = clientID.HasValue ?
            new ObjectParameter("ClientID", clientID) :
            new ObjectParameter("ClientID", typeof(int));

        var dateStartParameter = dateStart.HasValue ?
            new ObjectParameter("DateStart", dateStart) :
            new ObjectParameter("DateStart", typeof(System.DateTime));

        var dateFinishParameter = dateFinish.HasValue ?
            new ObjectParameter("DateFinish", dateFinish) :
            new ObjectParameter("DateFinish", typeof(System.DateTime));

        return ((IObjectContextAdapter)this).ObjectContext.ExecuteFunction<park_web_ClientActivityGet_Result>("park_web_ClientActivityGet", clientIDParameter, dateStartParameter, dateFinishParameter);
    }

    /// <summary>
    /// newID comes from the caller and is passed last; as with res, it holds a value only if the
    /// function fills it.
    /// </summary>
    public virtual int park_web_ClientAdd(string fio, string firmName, string rFIDCar, string rFIDClient, string model, string phone, string gosNo, Nullable<int> allowAccess, ObjectParameter newID)
    {
        var fioParameter = fio != null ?
            new ObjectParameter("Fio", fio) :
            new ObjectParameter("Fio", typeof(string));

        var firmNameParameter = firmName != null ?
            new ObjectParameter("FirmName", firmName) :
            new ObjectParameter("FirmName", typeof(string));

        var rFIDCarParameter = rFIDCar != null ?
            new ObjectParameter("RFIDCar", rFIDCar) :
            new ObjectParameter("RFIDCar", typeof(string));

        var rFIDClientParameter = rFIDClient != null ?
            new ObjectParameter("RFIDClient", rFIDClient) :
            new ObjectParameter("RFIDClient", typeof(string));

        var modelParameter = model != null ?
            new ObjectParameter("Model", model) :
            new ObjectParameter("Model", typeof(string));

        var phoneParameter = phone != null ?
            new ObjectParameter("Phone", phone) :
            new ObjectParameter("Phone", typeof(string));

        var gosNoParameter = gosNo != null ?
            new ObjectParameter("GosNo", gosNo) :
            new ObjectParameter("GosNo", typeof(string));

        // AllowAccess is sent as an int, while park_web_ClientsListGet_Result reads it back as
        // bool?.
        var allowAccessParameter = allowAccess.HasValue ?
            new ObjectParameter("AllowAccess", allowAccess) :
            new ObjectParameter("AllowAccess", typeof(int));

        return ((IObjectContextAdapter)this).ObjectContext.ExecuteFunction("park_web_ClientAdd", fioParameter, firmNameParameter, rFIDCarParameter, rFIDClientParameter, modelParameter, phoneParameter, gosNoParameter, allowAccessParameter, newID);
    }

    public virtual int park_web_ClientDel(Nullable<int> clientID)
    {
        // A null clientID is sent as a database null.
        var clientIDParameter = clientID.HasValue ?
            new ObjectParameter("ClientID", clientID) :
            new ObjectParameter("ClientID", typeof(int));

        return ((IObjectContextAdapter)this).ObjectContext.ExecuteFunction("park_web_ClientDel", clientIDParameter);
    }

    public virtual ObjectResult<park_web_ClientsListGet_Result> park_web_ClientsListGet()
    {
        return ((IObjectContextAdapter)this).ObjectContext.ExecuteFunction<park_web_ClientsListGet_Result>("park_web_ClientsListGet");
    }

    /// <summary>
    /// Takes the same fields as park_web_ClientAdd, preceded by ClientID, and no output parameter.
    /// </summary>
    public virtual int park_web_ClientUpd(Nullable<int> clientID, string fio, string firmName, string rFIDCar, string rFIDClient, string model, string phone, string gosNo, Nullable<int> allowAccess)
    {
        var clientIDParameter = clientID.HasValue ?
            new ObjectParameter("ClientID", clientID) :
            new ObjectParameter("ClientID", typeof(int));

        var fioParameter = fio != null ?
            new ObjectParameter("Fio", fio) :
            new ObjectParameter("Fio", typeof(string));

        var firmNameParameter = firmName != null ?
            new ObjectParameter("FirmName", firmName) :
            new ObjectParameter("FirmName", typeof(string));

        var rFIDCarParameter = rFIDCar != null ?
            new ObjectParameter("RFIDCar", rFIDCar) :
            new ObjectParameter("RFIDCar", typeof(string));

        var rFIDClientParameter = rFIDClient != null ?
            new ObjectParameter("RFIDClient", rFIDClient) :
            new ObjectParameter("RFIDClient", typeof(string));

        var modelParameter = model != null ?
            new ObjectParameter("Model", model) :
            new ObjectParameter("Model", typeof(string));

        var phoneParameter = phone != null ?
            new ObjectParameter("Phone", phone) :
            new ObjectParameter("Phone", typeof(string));

        var gosNoParameter = gosNo != null ?
            new ObjectParameter("GosNo", gosNo) :
            new ObjectParameter("GosNo", typeof(string));

        var allowAccessParameter = allowAccess.HasValue ?
            new ObjectParameter("AllowAccess", allowAccess) :
            new ObjectParameter("AllowAccess", typeof(int));

        return ((IObjectContextAdapter)this).ObjectContext.ExecuteFunction("park_web_ClientUpd", clientIDParameter, fioParameter, firmNameParameter, rFIDCarParameter, rFIDClientParameter, modelParameter, phoneParameter, gosNoParameter, allowAccessParameter);
    }

    /// <summary>
    /// Returns a single nullable int column as ObjectResult&lt;int?&gt;; a null newValue is sent as
    /// a database null.
    /// </summary>
    public virtual ObjectResult<Nullable<int>> park_web_GlobalInfo(Nullable<int> newValue)
    {
        var newValueParameter = newValue.HasValue ?
            new ObjectParameter("NewValue", newValue) :
            new ObjectParameter("NewValue", typeof(int));

        return ((IObjectContextAdapter)this).ObjectContext.ExecuteFunction<Nullable<int>>("park_web_GlobalInfo", newValueParameter);
    }

    public virtual ObjectResult<park_web_LastActivityGet_Result> park_web_LastActivityGet(Nullable<System.DateTime> dateStart, Nullable<System.DateTime> dateFinish)
    {
        // Both dates are optional and are sent as database nulls when null.
        var dateStartParameter = dateStart.HasValue ?
            new ObjectParameter("DateStart", dateStart) :
            new ObjectParameter("DateStart", typeof(System.DateTime));

        var dateFinishParameter = dateFinish.HasValue ?
            new ObjectParameter("DateFinish", dateFinish) :
            new ObjectParameter("DateFinish", typeof(System.DateTime));

        return ((IObjectContextAdapter)this).ObjectContext.ExecuteFunction<park_web_LastActivityGet_Result>("park_web_LastActivityGet", dateStartParameter, dateFinishParameter);
    }

    public virtual ObjectResult<park_web_ParkingSpacesGet_Result> park_web_ParkingSpacesGet()
    {
        // Takes no parameters; result columns map by name onto park_web_ParkingSpacesGet_Result.
        return ((IObjectContextAdapter)this).ObjectContext.ExecuteFunction<park_web_ParkingSpacesGet_Result>("park_web_ParkingSpacesGet");
    }
}
}

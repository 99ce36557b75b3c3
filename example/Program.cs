// Does CRM's part for the plug-in: loads the organization's users and one pm_licensing record into the
// CRM stand-in, registers PurchaseManager on pm_licensing, retrieves the record by pm_name and prints pm_isvalid.
using System;
using System.IO;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Purchase_Manager;
using Stubs;

if (args.Length != 5)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <organization> <pm_name> <pm_licensekey> <pm_licensedusers> <systemusers file>");
    return 1;
}

CrmServer crm = new CrmServer(args[0]);
foreach (string line in File.ReadAllLines(args[4]))
{
    string[] fields = line.Split(',');
    Entity user = new Entity("systemuser");
    user["fullname"] = fields[0];
    user["isdisabled"] = bool.Parse(fields[1]);
    user["caltype"] = new OptionSetValue(int.Parse(fields[2]));
    user["accessmode"] = new OptionSetValue(int.Parse(fields[3]));
    crm.Add(user);
}

// CRM leaves an empty field out of the record.
Entity licensing = new Entity("pm_licensing");
if (args[1] != "") licensing["pm_name"] = args[1];
if (args[2] != "") licensing["pm_licensekey"] = args[2];
if (args[3] != "") licensing["pm_licensedusers"] = int.Parse(args[3]);
crm.Add(licensing);

crm.Register("pm_licensing", new PurchaseManager());
QueryExpression query = new QueryExpression("pm_licensing") { ColumnSet = new ColumnSet(true) };
query.Criteria.AddCondition("pm_name", ConditionOperator.Equal, args[1]);
EntityCollection result = crm.Request(query);

if (result.Entities.Count == 0)
    Console.WriteLine("no pm_licensing record named " + args[1]);
else if (result[0].Contains("pm_isvalid"))
    Console.WriteLine("pm_isvalid: " + result[0]["pm_isvalid"]);
else
    Console.WriteLine("pm_isvalid is not set");
return 0;

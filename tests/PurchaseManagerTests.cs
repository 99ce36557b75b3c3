/*
 * Tests PurchaseManager by building a fresh in-memory CrmServer for each test, holding one
 * systemuser and one record, registering the plug-in on the record's entity and reading the first
 * record that the request returns. Licensing builds a pm_licensing record with a key that is not
 * valid, and each test changes one thing: the key is removed, or the entity, the condition
 * attribute or the message name differs. The assertions then check whether pm_isvalid was set, and
 * to what value. HexToDecimal is tested directly, without CrmServer.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Purchase_Manager;
using Stubs;
using Xunit;

public class PurchaseManagerTests
{
    // Retrieves the record through the CRM stand-in with PurchaseManager registered on its entity, as the example does.
    private static Entity Retrieve(Entity record, string attribute = "pm_name", string messageName = "RetrieveMultiple")
    {
        CrmServer crm = new CrmServer("Contoso");
        Entity user = new Entity("systemuser");
        user["fullname"] = "Anna Berg";
        user["isdisabled"] = false;
        crm.Add(user);
        crm.Add(record);
        crm.Register(record.LogicalName, new PurchaseManager());
        QueryExpression query = new QueryExpression(record.LogicalName) { ColumnSet = new ColumnSet(true) };
        query.Criteria.AddCondition(attribute, ConditionOperator.Equal, record[attribute]);
        // Taking [0] is sound because the record always matches the value of its own attribute.
        // The systemuser has a different logical name, so it is never returned, even when the
        // entity is "account".
        return crm.Request(query, messageName)[0];
    }

    private static Entity Licensing(string entityName = "pm_licensing")
    {
        Entity record = new Entity(entityName);
        record["pm_name"] = "Sales";
        record["pm_licensekey"] = "NOT-A-VALID-KEY";
        record["pm_licensedusers"] = 5;
        return record;
    }

    [Fact]
    public void AKeyThatIsNotValidComesBackIsValidFalse()
    {
        Assert.False((bool)Retrieve(Licensing())["pm_isvalid"]);
    }

    [Theory]
    [InlineData("account", "pm_name", "RetrieveMultiple")]
    [InlineData("pm_licensing", "pm_licensekey", "RetrieveMultiple")]
    [InlineData("pm_licensing", "pm_name", "Retrieve")]
    public void AnotherEntityFirstConditionOrMessageLeavesTheRecordUnchecked(string entityName, string attribute, string messageName)
    {
        Assert.False(Retrieve(Licensing(entityName), attribute, messageName).Contains("pm_isvalid"));
    }

    [Fact]
    public void ARecordWithoutALicenceKeyComesBackUnchecked()
    {
        Entity record = Licensing();
        record.Attributes.Remove("pm_licensekey");
        Assert.False(Retrieve(record).Contains("pm_isvalid"));
    }

    [Fact]
    public void HexToDecimalTurnsEachPairOfHexDigitsIntoItsCharacter()
    {
        // Worked example: hex 41 is 65, which is 'A', and hex 42 is 66, which is 'B'.
        Assert.Equal("AB", PurchaseManager.HexToDecimal("4142"));
    }
}

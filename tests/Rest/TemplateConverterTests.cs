/*
 * Tests that the template parser for protocol 0.2.5, obtained from the factory, validates a UI
 * template, parses it into components, value descriptors and initial values, and reads language
 * files. Each test builds its own parser through GetParserAsync. The boiler template is a
 * single-quoted JSON string that JObject.Parse accepts. It holds a configuration section
 * describing components and their value metadata, and a values section carrying the current values
 * by id.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Communication.Common.Data.Text;
using Communication.Common.Values.Concrete;
using Communication.REST.Exceptions;
using Communication.REST.ModelApi.Data;
using Communication.REST.ModelApi.Data.Shared;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Visualization.Tests.Rest
{
    public class TemplateConverterTests
    {
        /// <summary>
        /// Internal, so other test classes in the assembly can parse the same template; v-ip
        /// appears only in the values section, with no metadata in any component.
        /// </summary>
        internal const string UI_TEMPLATE = @"{
  'FacilityConfiguration': { 'ProtocolVersion': '0.2.5', 'ProductFamily': 'NXG', 'Components': [
    { '_Id': 'c-sys', 'Type': 'System', 'ComponentIndex': 0, 'ValuesMetadata': [
      { '_Id': 'v-fac', 'Type': 'StringValue', 'Name': 'facilityID', 'TextId': 'txt_fac', 'ValueCategory': 'Parameter', 'ReadPermission': 'Customer', 'WritePermission': 'None' } ] },
    { '_Id': 'c-boiler', 'Type': 'Boiler', 'ComponentIndex': 0, 'ValuesMetadata': [
      { '_Id': 'v-name', 'Type': 'TextValue', 'Name': 'componentName', 'TextId': 'txt_name', 'ValueCategory': 'Parameter', 'ReadPermission': 'Customer', 'WritePermission': 'None' },
      { '_Id': 'v-temp', 'Type': 'NumberValue', 'Name': 'temperature', 'TextId': 'txt_temp', 'ValueCategory': 'LiveValue', 'ReadPermission': 'Customer', 'WritePermission': 'Service', 'Decimal': 1, 'Min': 0, 'Max': 100 } ],
      'ComponentMenu': { 'Type': 'ComponentMenu', 'Submenus': [ { '_Id': 'm-1', 'Type': 'BasicMenu', 'TextId': 'txt_menu', 'Values': [ { 'ValueRef': 'v-temp' } ] } ] } } ] },
  'FacilityValues': { 'Values': [
    { '_Id': 'v-fac', 'Type': 'StringValue', 'Editable': false, 'Value': '1234' },
    { '_Id': 'v-name', 'Type': 'TextValue', 'Editable': false, 'Value': 'Boiler', 'DefaultValue': 'txt_boiler' },
    { '_Id': 'v-temp', 'Type': 'NumberValue', 'Editable': true, 'Value': 55.5 },
    { '_Id': 'v-ip', 'Type': 'IpV4AddressValue', 'Editable': false, 'Value': '10.0.0.1' } ] }
}";

        internal static async Task<ITemplateParser> GetParserAsync()
        {
            // The requested version matches the template's ProtocolVersion.
            return await new ModelApiDtoConverterFactory().GetTemplateParserAsync(new Version(0, 2, 5));
        }

        [Fact]
        public async Task UiTemplateIsValidatedAndParsedIntoComponentsValuesAndMenus()
        {
            var parser = await GetParserAsync();
            var template = JObject.Parse(UI_TEMPLATE);

            Assert.True(parser.ValidateUiTemplateJson(template));
            // A document lacking FacilityConfiguration is expected to make validation return false
            // rather than throw.
            Assert.False(parser.ValidateUiTemplateJson(JObject.Parse("{ 'FacilityValues': { 'Values': [] } }")));

            var structure = parser.ParseUiStructureJson(template, DateTime.Now);

            // The facility id is the value of v-fac, the facilityID string of the System
            // component.
            Assert.Equal("1234", structure.FacilityId);
            // Both the System and the Boiler component are counted.
            Assert.Equal(2, structure.Components.Count);
            var boiler = structure.Components.Single(x => x.Id == "c-boiler");
            var temperature = boiler.GetAllValueDescriptors().Single(x => x.Id == "v-temp");
            // The expected name joins component type, component index and value name: Boiler, 0,
            // temperature.
            Assert.Equal("Boiler.0.temperature", temperature.Name);
            // The ignored address value gives no initial value.
            Assert.Equal(3, structure.InitialValues.Count);
            // The NumberValue 55.5 is expected as a FloatValue; 55.5 is exact in float, so the
            // equality holds.
            Assert.Equal(55.5f, Assert.IsType<FloatValue>(structure.InitialValues.Single(x => x.Id == "v-temp")).Value);
        }

        [Fact]
        public async Task TemplateWithoutComponentsIsRefused()
        {
            var parser = await GetParserAsync();
            // The JSON shape is complete, but the Components array is empty.
            var template = JObject.Parse("{ 'FacilityConfiguration': { 'ProtocolVersion': '0.2.5', 'ProductFamily': 'NXG', 'Components': [] }, 'FacilityValues': { 'Values': [] } }");

            Assert.Throws<TemplateParserException>(() => parser.ParseUiStructureJson(template, DateTime.Now));
        }

        [Fact]
        public async Task LanguageFileIsReadAndNeedsItsValuesObject()
        {
            var parser = await GetParserAsync();

            // Texts sit under a 'values' object, keyed by text id.
            var texts = parser.ToLanguageFile("{ 'values': { 'txt_temp': 'Temperature', 'txt_name': 'Name' } }");

            // Lookups use a TextId key, and exactly the two entries given are expected.
            Assert.Equal("Temperature", texts[new TextId("txt_temp")]);
            Assert.Equal(2, texts.Count);
            // A file without the 'values' object is expected to throw rather than yield an empty
            // table.
            Assert.Throws<ModelApiDataException>(() => parser.ToLanguageFile("{ 'texts': {} }"));
        }
    }
}

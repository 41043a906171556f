/*
 * Calls each static ParameterMapper method once against a document object supplied by the suite
 * runner and wraps the outcome in a TestResult. Every test casts the object to IGH_Param with as
 * and passes the result straight on without a skip check, so the mapper receives null whenever the
 * object is not a parameter. Name, nickname, description, Rhino data type, sources and recipients
 * are asserted non-null, and the type info is asserted non-empty. The remaining tests only record
 * the returned value in a pass result.
 */
using System;
using Grasshopper.Kernel;
using InlineChat.Logging;
using GH_Plugin.InlineChat.SDK.Mappers;

namespace GH_Plugin.InlineChat.Testing.Suites
{
    /// <summary>
    /// Unit tests for ParameterMapper functionality - one test per method
    /// </summary>
    public class ParameterMapperTests : SDKTestSuite
    {
        /// <summary>
        /// Label the base suite reports under; nothing in this file reads it.
        /// </summary>
        public override string MapperName => "ParameterMapper";

        #region Basic Properties Tests

        /// <summary>
        /// Each test targets exactly one mapper method, so a failure points at a single accessor.
        /// </summary>
        [Test(Description = "Test GetName method")]
        public TestResult TestGetName(IGH_DocumentObject component)
        {
            // A component that is not a parameter casts to null here, and that null is what
            // GetName receives.
            var param = component as IGH_Param;
            var name = ParameterMapper.GetName(param);
            return AssertNotNull(name, nameof(TestGetName), "Parameter name should not be null");
        }

        [Test(Description = "Test GetNickName method")]
        public TestResult TestGetNickName(IGH_DocumentObject component)
        {
            var param = component as IGH_Param;
            // Nickname is checked separately from name, so each can fail on its own.
            var nickName = ParameterMapper.GetNickName(param);
            return AssertNotNull(nickName, nameof(TestGetNickName), "Parameter nickname should not be null");
        }

        [Test(Description = "Test GetDescription method")]
        public TestResult TestGetDescription(IGH_DocumentObject component)
        {
            var param = component as IGH_Param;
            var description = ParameterMapper.GetDescription(param);
            return AssertNotNull(description, nameof(TestGetDescription), "Parameter description should not be null");
        }

        [Test(Description = "Test GetAccess method")]
        public TestResult TestGetAccess(IGH_DocumentObject component)
        {
            var param = component as IGH_Param;
            var access = ParameterMapper.GetAccess(param);
            // Access is reported as whatever value GetAccess returns; no particular access kind is
            // required.
            return Pass(nameof(TestGetAccess), access, $"Access: {access}");
        }

        #endregion

        #region Type Information Tests

        [Test(Description = "Test GetComprehensiveTypeInfo method")]
        public TestResult TestGetComprehensiveTypeInfo(IGH_DocumentObject component)
        {
            var param = component as IGH_Param;
            var typeInfo = ParameterMapper.GetComprehensiveTypeInfo(param);
            // Unlike the name checks, this assertion also rejects an empty string.
            return AssertNotNullOrEmpty(typeInfo, nameof(TestGetComprehensiveTypeInfo), "Type info should not be null or empty");
        }

        [Test(Description = "Test IsOptional method")]
        public TestResult TestIsOptional(IGH_DocumentObject component)
        {
            var param = component as IGH_Param;
            // IsOptional passes whether it returns true or false. There is no try block in this
            // file, so an exception from the mapper leaves the method to its caller.
            var isOptional = ParameterMapper.IsOptional(param);
            return Pass(nameof(TestIsOptional), isOptional, $"IsOptional returned: {isOptional}");
        }

        [Test(Description = "Test GetType method")]
        public TestResult TestGetType(IGH_DocumentObject component)
        {
            var param = component as IGH_Param;
            // This is the mapper's static GetType taking a parameter, not object.GetType. A null
            // result is reported as the text null instead of throwing on Name.
            var type = ParameterMapper.GetType(param);
            return Pass(nameof(TestGetType), type?.Name ?? "null", $"Type: {type?.Name ?? "null"}");
        }

        [Test(Description = "Test GetRhinoDataType method")]
        public TestResult TestGetRhinoDataType(IGH_DocumentObject component)
        {
            var param = component as IGH_Param;
            var rhinoType = ParameterMapper.GetRhinoDataType(param);
            // Only non-null is asserted; the returned Rhino type is not compared with the
            // parameter's own type.
            return AssertNotNull(rhinoType, nameof(TestGetRhinoDataType), "Rhino data type should not be null");
        }

        [Test(Description = "Test GetTypeHint method")]
        public TestResult TestGetTypeHint(IGH_DocumentObject component)
        {
            var param = component as IGH_Param;
            var typeHint = ParameterMapper.GetTypeHint(param);
            // A null hint becomes the text null, so both the value and the message stay printable.
            return Pass(nameof(TestGetTypeHint), typeHint ?? "null", $"Type hint: {typeHint ?? "null"}");
        }

        #endregion

        #region Connection Information Tests

        [Test(Description = "Test GetSources method")]
        public TestResult TestGetSources(IGH_DocumentObject component)
        {
            var param = component as IGH_Param;
            var sources = ParameterMapper.GetSources(param);
            // Only the list reference is checked, so an empty list of sources still passes.
            return AssertNotNull(sources, nameof(TestGetSources), "Sources list should not be null");
        }

        [Test(Description = "Test GetRecipients method")]
        public TestResult TestGetRecipients(IGH_DocumentObject component)
        {
            var param = component as IGH_Param;
            var recipients = ParameterMapper.GetRecipients(param);
            // As with sources, an empty recipients list passes.
            return AssertNotNull(recipients, nameof(TestGetRecipients), "Recipients list should not be null");
        }

        [Test(Description = "Test IsConnected method")]
        public TestResult TestIsConnected(IGH_DocumentObject component)
        {
            var param = component as IGH_Param;
            var isConnected = ParameterMapper.IsConnected(param);
            // IsConnected is reported alone and is not checked against the sources and recipients
            // lists above.
            return Pass(nameof(TestIsConnected), isConnected, $"IsConnected returned: {isConnected}");
        }

        #endregion

        #region Data Access Tests

        [Test(Description = "Test GetVolatileData method")]
        public TestResult TestGetVolatileData(IGH_DocumentObject component)
        {
            var param = component as IGH_Param;
            var volatileData = ParameterMapper.GetVolatileData(param);
            // Only presence is reported, not the data itself, so the result value is the word
            // present or null.
            var result = volatileData != null ? "present" : "null";
            return Pass(nameof(TestGetVolatileData), result, $"Volatile data: {result}");
        }

        [Test(Description = "Test GetPersistentData method")]
        public TestResult TestGetPersistentData(IGH_DocumentObject component)
        {
            var param = component as IGH_Param;
            var persistentData = ParameterMapper.GetPersistentData(param);
            // The same presence check is applied to persistent data, and a null still passes.
            var result = persistentData != null ? "present" : "null";
            return Pass(nameof(TestGetPersistentData), result, $"Persistent data: {result}");
        }

        [Test(Description = "Test HasData method")]
        public TestResult TestHasData(IGH_DocumentObject component)
        {
            var param = component as IGH_Param;
            var hasData = ParameterMapper.HasData(param);
            // The boolean is recorded either way; no relation between HasData and the volatile or
            // persistent variants is asserted.
            return Pass(nameof(TestHasData), hasData, $"HasData returned: {hasData}");
        }

        [Test(Description = "Test HasVolatileData method")]
        public TestResult TestHasVolatileData(IGH_DocumentObject component)
        {
            var param = component as IGH_Param;
            var hasVolatileData = ParameterMapper.HasVolatileData(param);
            return Pass(nameof(TestHasVolatileData), hasVolatileData, $"HasVolatileData returned: {hasVolatileData}");
        }

        [Test(Description = "Test HasPersistentData method")]
        public TestResult TestHasPersistentData(IGH_DocumentObject component)
        {
            var param = component as IGH_Param;
            var hasPersistentData = ParameterMapper.HasPersistentData(param);
            return Pass(nameof(TestHasPersistentData), hasPersistentData, $"HasPersistentData returned: {hasPersistentData}");
        }

        #endregion

        #region Data Statistics Tests

        [Test(Description = "Test GetDataCount method")]
        public TestResult TestGetDataCount(IGH_DocumentObject component)
        {
            var param = component as IGH_Param;
            var count = ParameterMapper.GetDataCount(param);
            // Counts are passed through unchecked, so zero or any other value passes.
            return Pass(nameof(TestGetDataCount), count, $"Data count: {count}");
        }

        [Test(Description = "Test GetBranchCount method")]
        public TestResult TestGetBranchCount(IGH_DocumentObject component)
        {
            var param = component as IGH_Param;
            var count = ParameterMapper.GetBranchCount(param);
            // Branch count gets no range check, unlike the member count in the group tests.
            return Pass(nameof(TestGetBranchCount), count, $"Branch count: {count}");
        }

        [Test(Description = "Test GetDataMapping method")]
        public TestResult TestGetDataMapping(IGH_DocumentObject component)
        {
            var param = component as IGH_Param;
            var mapping = ParameterMapper.GetDataMapping(param);
            // The mapping value is embedded in the message through its ToString form.
            return Pass(nameof(TestGetDataMapping), mapping, $"DataMapping: {mapping}");
        }

        #endregion

        #region Additional Tests

        [Test(Description = "Test GetSimplify method")]
        public TestResult TestGetSimplify(IGH_DocumentObject component)
        {
            var param = component as IGH_Param;
            var simplify = ParameterMapper.GetSimplify(param);
            // Simplify and Reverse flags are recorded as returned, without comparing them to a
            // default.
            return Pass(nameof(TestGetSimplify), simplify, $"Simplify: {simplify}");
        }

        [Test(Description = "Test GetReverse method")]
        public TestResult TestGetReverse(IGH_DocumentObject component)
        {
            var param = component as IGH_Param;
            var reverse = ParameterMapper.GetReverse(param);
            return Pass(nameof(TestGetReverse), reverse, $"Reverse: {reverse}");
        }

        [Test(Description = "Test GetInstanceGuid method")]
        public TestResult TestGetInstanceGuid(IGH_DocumentObject component)
        {
            var param = component as IGH_Param;
            var instanceGuid = ParameterMapper.GetInstanceGuid(param);
            // The GUID is recorded without checking it against the component's own InstanceGuid.
            return Pass(nameof(TestGetInstanceGuid), instanceGuid, $"Instance GUID: {instanceGuid}");
        }

        [Test(Description = "Test GetComponentGuid method")]
        public TestResult TestGetComponentGuid(IGH_DocumentObject component)
        {
            var param = component as IGH_Param;
            var componentGuid = ParameterMapper.GetComponentGuid(param);
            // GetComponentGuid is recorded the same way, and nothing here relates it to the
            // instance GUID above.
            return Pass(nameof(TestGetComponentGuid), componentGuid, $"Component GUID: {componentGuid}");
        }

        #endregion
    }
}

/*
 * Tests the rules and value handling of DatabaseService against the DbFixture project. It covers
 * which tags may be created, which jacks may connect, how text becomes constant and data values,
 * which identifiers are free, when deletes are refused, how a macro template is built, and that
 * project data and template hashes survive JSON. Several checks come in two forms: given a
 * ReasonFailureMessage or ListLog they return false or null and record why, and without one they
 * throw. Tests add tags, constants and links to the fixture's chains by hand and then query the
 * service.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using IxmeDex.DbAccess;
using Newtonsoft.Json;
using Xunit;

namespace ZalbeVik.Tests.DbAccess
{
    public class DatabaseServiceTests
    {
        [Fact]
        public void CanCreateTag_FollowsChainAndLimitRules()
        {
            var f = new DbFixture();
            var reason = new ReasonFailureMessage();

            // With no tags yet, a Task may be created.
            Assert.True(f.Db.CanCreateTag(f.Main, f.Task, reason));
            f.AddTask(1);
            f.AddTask(2);
            // Task numbers run below the limit of 3: a third Task has no number left.
            Assert.False(f.Db.CanCreateTag(f.Main, f.Task, reason));
            // NewTaskNumber throws in the same state in which CanCreateTag refuses.
            Assert.Throws<DatabaseGenerationIDExeption>(() => f.Db.NewTaskNumber(f.Main));
            // The refusal reason is written into the message object, here with the number 2 in its
            // text.
            Assert.Contains("2", reason.Message);

            // Only one system block, created with the two-argument form.
            Assert.True(f.Db.CanCreateTag(f.Main, f.System));
            f.AddTag(f.Main, f.System);
            Assert.False(f.Db.CanCreateTag(f.Main, f.System));

            // A type not in this project's templates.
            Assert.False(f.Db.CanCreateTag(f.Main, new TemplTagType { Label = "X", Num = 5 }, reason));
            Assert.Contains("X", reason.Message);
        }

        [Fact]
        public void CanCreateTag_InMacroTemplate_RefusesTasksSelfAndCycles()
        {
            var f = new DbFixture();
            var reason = new ReasonFailureMessage();

            // In a macro template chain ordinary blocks are allowed, while Task, System and the
            // chain's own Macro type are refused.
            Assert.True(f.Db.CanCreateTag(f.MacroChain, f.And, reason));
            Assert.False(f.Db.CanCreateTag(f.MacroChain, f.Task, reason));
            Assert.False(f.Db.CanCreateTag(f.MacroChain, f.System, reason));
            Assert.False(f.Db.CanCreateTag(f.MacroChain, f.Macro, reason));

            // Macro2 holds Macro1, so Macro1's template may not hold Macro2.
            var macro2 = new TemplMacroTagType { Label = "Macro2", Num = 103, UserType = 2 };
            f.Db.Data.Template.TemplTagTypes.Add(macro2);
            var chain2 = DatabaseService.CreateLogicChain();
            chain2.MacroTagType = macro2;
            f.Db.Data.MacroGroups.Add(chain2);
            f.AddTag(chain2, f.Macro);
            // Refused because Macro1's template would then hold Macro2, which already holds
            // Macro1; the reason names Macro2.
            Assert.False(f.Db.CanCreateTag(f.MacroChain, macro2, reason));
            Assert.Contains("Macro2", reason.Message);

            // The list of available types follows the same rules, so Task, Macro and Macro2 are
            // left out and AND stays.
            var types = f.Db.GetAvaibleTagTypes(f.MacroChain, null);
            Assert.DoesNotContain(f.Task, types);
            Assert.DoesNotContain(f.Macro, types);
            Assert.DoesNotContain(macro2, types);
            Assert.Contains(f.And, types);
        }

        [Fact]
        public void CanJackConnect_JoinsOutputToFreeMatchingInput()
        {
            var f = new DbFixture();
            var and1 = f.AddTag(f.Main, f.And);
            var and2 = f.AddTag(f.Main, f.And);
            var ai = f.AddTag(f.Main, f.Ai);

            var out1 = new ConnectionPoint(and1, f.Out);
            var in2 = new ConnectionPoint(and2, f.In1);

            Assert.True(f.Db.CanJackConnect(f.Main, out1, in2));
            // The order of the two points does not matter: input first gives the same answer.
            Assert.True(f.Db.CanJackConnect(f.Main, in2, out1));
            // Analog into discrete, input to input, a block to itself, signal into group.
            Assert.False(f.Db.CanJackConnect(f.Main, new ConnectionPoint(ai, f.AOut), in2));
            Assert.False(f.Db.CanJackConnect(f.Main, new ConnectionPoint(and1, f.In1), in2));
            Assert.False(f.Db.CanJackConnect(f.Main, out1, new ConnectionPoint(and1, f.In1)));
            Assert.False(f.Db.CanJackConnect(f.Main, out1, new ConnectionPoint(and2, f.GrpIn)));
            // A group point connects to a group input.
            Assert.True(f.Db.CanJackConnect(f.Main, new ConnectionPoint(ai, f.Grp), new ConnectionPoint(and2, f.GrpIn)));
            Assert.True(f.Db.IsGroupConnectionPoint(new ConnectionPoint(ai, f.Grp)));

            // With this link, in2 has its one incoming connection.
            f.Main.Associations.Add(new Association { ID = 1, Source = and1, SrcOut = f.Out, Destination = and2, DstIn = f.In1 });
            // The input now has its link: it cannot start or take another one; the output can.
            Assert.True(f.Db.HasConnection(f.Main, in2));
            Assert.False(f.Db.CanBeginJackConnect(f.Main, in2));
            Assert.True(f.Db.CanBeginJackConnect(f.Main, out1));
            Assert.False(f.Db.CanJackConnect(f.Main, new ConnectionPoint(ai, f.Grp), in2));
        }

        [Theory]
        [InlineData("$1F", ConstantTypes.Byte, "31")]
        [InlineData("0x100", ConstantTypes.Short, "256")]
        [InlineData("true", ConstantTypes.Bool, "1")]
        [InlineData(" 70000 ", ConstantTypes.Long, "70000")]
        [InlineData("cert.pem", ConstantTypes.String, "cert.pem")]
        public void ConstantValue_ConvertsToItsType(string text, ConstantTypes type, string expected)
        {
            var value = new ConstantValue(text, type);
            Assert.Equal(expected, Convert.ToString(value));
            // Equality is by value: the value parsed from the text equals the one built from its
            // decimal form.
            Assert.Equal(new ConstantValue(expected, type), value);
        }

        /// <summary>
        /// 256 does not fit a byte, 2 is not a Bool value, and 4 is outside ValueType's range, so
        /// these overflow; -1 for Short and abc for Long are format errors instead.
        /// </summary>
        [Theory]
        [InlineData("256", ConstantTypes.Byte, typeof(OverflowException))]
        [InlineData("2", ConstantTypes.Bool, typeof(OverflowException))]
        [InlineData("-1", ConstantTypes.Short, typeof(FormatException))]
        [InlineData("abc", ConstantTypes.Long, typeof(FormatException))]
        [InlineData("4", ConstantTypes.ValueType, typeof(OverflowException))]
        public void ConstantValue_RefusesWhatDoesNotFit(string text, ConstantTypes type, Type error)
        {
            Assert.Throws(error, () => new ConstantValue(text, type));
        }

        [Fact]
        public void CheckConstantValue_AppliesEnumAndTaskRules()
        {
            var f = new DbFixture();
            var log = new ListLog();
            var task1 = f.AddTask(1);
            var and = f.AddTag(f.Main, f.And);

            // An enum constant takes only its listed values (0 = none); with a log the refusal is
            // logged, without one it is thrown.
            Assert.Equal("2", f.Db.CheckConstantValue("2", f.Main, and, f.AndMode, log).StringValue);
            // 5 is not a listed mode, so with the log the call returns null and writes one error.
            Assert.Null(f.Db.CheckConstantValue("5", f.Main, and, f.AndMode, log));
            Assert.Single(log.Errors);
            // Without a log an unlisted value throws FormatException, while 300, beyond a byte,
            // throws OverflowException.
            Assert.Throws<FormatException>(() => f.Db.CheckConstantValue("5", f.Main, and, f.AndMode));
            Assert.Throws<OverflowException>(() => f.Db.CheckConstantValue("300", f.Main, and, f.AndMode));

            // Constant 1 of a block names an existing task.
            Assert.NotNull(f.Db.CheckConstantValue(1, f.Main, and, f.AndTask, log));
            // Only task 1 exists, so naming task 3 is refused.
            Assert.Null(f.Db.CheckConstantValue(3, f.Main, and, f.AndTask, log));
            // A Task's own number must be free; its current one stays valid.
            var task2 = f.AddTag(f.Main, f.Task);
            // task2 may not take 1, held by task1, but task1 may keep its own number; 0 is refused
            // as well.
            Assert.Null(f.Db.CheckConstantValue(1, f.Main, task2, f.TaskNum, log));
            Assert.NotNull(f.Db.CheckConstantValue(1, f.Main, task1, f.TaskNum, log));
            Assert.Null(f.Db.CheckConstantValue(0, f.Main, task2, f.TaskNum, log));
            // The same refusal without a log throws OverflowException.
            Assert.Throws<OverflowException>(() => f.Db.CheckConstantValue(3, f.Main, task2, f.TaskNum));
            // Not a constant at all.
            Assert.Null(f.Db.CheckConstantValue(1, f.Main, and, f.P1, log));
        }

        [Fact]
        public void CheckDataValue_TakesTypeFromTypeConstantAndChecksRange()
        {
            var f = new DbFixture();
            var log = new ListLog();
            var and = f.AddTag(f.Main, f.And);

            // The comma is read as the decimal point and printed back as 12.5; with no type
            // constant on the block the data type is Default.
            var value = f.Db.CheckDataValue("12,5", f.Main, and, f.P1, log);
            Assert.Equal(ValueTypes.Default, value.DataType);
            Assert.Equal("12.5", Convert.ToString(value));

            // Setting the AND type constant to RO makes P1 values RO, while P2 stays RW, so the
            // type constant governs only some parameters.
            f.AddConstant(f.Main, and, f.AndPType, (byte)ValueTypes.RO);
            Assert.Equal(ValueTypes.RO, f.Db.CheckDataValue("7", f.Main, and, f.P1).DataType);
            Assert.Equal(ValueTypes.RW, f.Db.CheckDataValue("7", f.Main, and, f.P2).DataType);

            // 101 lies outside 0..100 and x is not a number; each returns null and logs one error,
            // two in all.
            Assert.Null(f.Db.CheckDataValue("101", f.Main, and, f.P1, log));
            Assert.Null(f.Db.CheckDataValue("x", f.Main, and, f.P1, log));
            Assert.Equal(2, log.Errors.Count);
            // Without a log, -1 below the range throws.
            Assert.Throws<OverflowException>(() => f.Db.CheckDataValue("-1", f.Main, and, f.P1));

            // Converting 40 from RO to HiddenRW keeps the number and changes only the type; 400 is
            // out of range and throws.
            var converted = f.Db.BuildDataValue(new DataValue(40, ValueTypes.RO), ValueTypes.HiddenRW, f.Main, and, f.P1, null);
            Assert.Equal(new DataValue("40", ValueTypes.HiddenRW), converted);
            Assert.Equal(40u, Convert.ToUInt32(converted));
            Assert.Throws<OverflowException>(() => f.Db.BuildDataValue(new DataValue(400, ValueTypes.RO), ValueTypes.RW, f.Main, and, f.P1, null));
        }

        [Fact]
        public void Refusal_ReadsInRussianUnderRussianUI()
        {
            var f = new DbFixture();
            var log = new ListLog();
            var and = f.AddTag(f.Main, f.And);
            var culture = Thread.CurrentThread.CurrentUICulture;
            // The UI culture changes only around the call and is restored in finally, so later
            // code on this thread keeps its culture.
            Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("ru-RU");
            try
            {
                Assert.Null(f.Db.CheckDataValue("101", f.Main, and, f.P1, log));
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = culture;
            }
            // The logged refusal is in Russian and holds the value and the range 0..100.
            Assert.Equal("101 вне диапазона 0..100.", Assert.Single(log.Errors));
        }

        [Fact]
        public void TypeConstant_ListsItsParameters()
        {
            var f = new DbFixture();
            var and = f.AddTag(f.Main, f.And);
            var p1 = new Parameter { Tag = and, TemplProperty = f.P1, Value = new DataValue(1, ValueTypes.Default) };
            f.Main.Parameters.Add(p1);
            f.Main.Parameters.Add(new Parameter { Tag = and, TemplProperty = f.P2, Value = new DataValue(1, ValueTypes.RW) });

            // Only P1 is listed under the type constant, not P2's parameter; a constant that is
            // not a type constant lists nothing.
            Assert.Equal(new List<object> { p1 }, f.Db.GetConstantRefType(f.Main, and, f.AndPType));
            Assert.Empty(f.Db.GetConstantRefType(f.Main, and, f.AndMode));
        }

        [Fact]
        public void EnumProperty_OffersItsOwnValues()
        {
            var f = new DbFixture();
            var items = f.Db.GetEnumForProperty(f.AndMode);
            // The mode property offers its values 1 and 2, and value 2 is displayed as Slow.
            Assert.Equal(new[] { "1", "2" }, items.Select(a => a.Value));
            Assert.Empty(f.Db.GetEnumForProperty(f.AndPType));

            Assert.Equal("Slow", f.Db.PropertyToString(f.AndMode, new ConstantValue(2, ConstantTypes.Byte)));
            // A property with no enum displays its plain number.
            Assert.Equal("7", f.Db.PropertyToString(f.P1, new DataValue(7, ValueTypes.RW)));

            // A HexConst view control on the task number makes 26 display in hex as $001A, four
            // digits after the $.
            f.Db.Data.Template.ViewCtrls.Add(new ViewCtrlItem { OwnerTempl = f.TaskNum, Items = { new ViewCtrlCmdItem { Kind = ViewCtrlKinds.HexConst } } });
            Assert.Equal("$001A", f.Db.PropertyToString(f.TaskNum, new ConstantValue(26, ConstantTypes.Byte)));
        }

        [Fact]
        public void ExcludedProperty_LinksInputAndParameter()
        {
            var f = new DbFixture();
            var and1 = f.AddTag(f.Main, f.And);
            var and2 = f.AddTag(f.Main, f.And);
            var p2 = new Parameter { Tag = and2, TemplProperty = f.P2, Value = new DataValue(0, ValueTypes.RW) };
            f.Main.Parameters.Add(p2);

            // In2 and P2 exclude each other: a P2 parameter on and2 blocks In2, while In1 has no
            // partner.
            Assert.Same(p2, f.Db.GetExcludedProperty(f.Main, and2, f.In2));
            Assert.Null(f.Db.GetExcludedProperty(f.Main, and2, f.In1));
            Assert.Same(f.P2, f.Db.GetExcludedTemplProperty(f.Main, and2, f.In2));
            Assert.Same(f.In2, f.Db.GetExcludedTemplProperty(f.Main, and2, f.P2));

            // P2 is free while no link ends on In2; once one does, that link is what excludes P2.
            Assert.Null(f.Db.GetExcludedProperty(f.Main, and2, f.P2));
            var link = new Association { ID = 1, Source = and1, SrcOut = f.Out, Destination = and2, DstIn = f.In2 };
            f.Main.Associations.Add(link);
            Assert.Same(link, f.Db.GetExcludedProperty(f.Main, and2, f.P2));
        }

        [Fact]
        public void Identifiers_TakeTheSmallestFreeNumber()
        {
            var f = new DbFixture();
            f.AddTask(2);
            f.AddTag(f.Main, f.And);
            // Task number 2 is taken, so the smallest free number is 1.
            Assert.Equal((byte)1, f.Db.NewTaskNumber(f.Main));

            f.Main.Tags[0].ID = 1;
            f.Main.Tags[1].ID = 3;
            // IDs 1 and 3 leave 2 as the smallest free one.
            Assert.Equal(2, f.Db.GenerateTagID(f.Main));

            // The loop fills IDs 1 through 65534, and the Add after it takes ushort.MaxValue,
            // which the loop cannot reach without its counter wrapping; with every ID used,
            // GenerateAssociationID throws.
            for (ushort id = 1; id < ushort.MaxValue; id++)
                f.Main.Associations.Add(new Association { ID = id });
            f.Main.Associations.Add(new Association { ID = ushort.MaxValue });
            Assert.Throws<DatabaseGenerationIDExeption>(() => f.Db.GenerateAssociationID(f.Main));
        }

        [Fact]
        public void DeleteRules_WarnAboutLinksAndTasksInUse()
        {
            var f = new DbFixture();
            var log = new ListLog();
            var task = f.AddTask(1);
            var and1 = f.AddTag(f.Main, f.And);
            var and2 = f.AddTag(f.Main, f.And);
            f.AddConstant(f.Main, and1, f.AndTask, 1);
            var link = new Association { ID = 1, Source = and1, SrcOut = f.Out, Destination = and2, DstIn = f.In1 };
            f.Main.Associations.Add(link);

            // and2 is the link's destination, so deleting it is refused unless the link is in the
            // list to be deleted with it. The task is refused because and1's task constant names
            // it, and each refusal logs one warning.
            Assert.False(f.Db.CanDeleteTag(f.Main, and2, new List<Association>(), log));
            Assert.True(f.Db.CanDeleteTag(f.Main, and2, new List<Association> { link }, log));
            Assert.False(f.Db.CanDeleteTag(f.Main, task, new List<Association>(), log));
            Assert.Equal(2, log.Warnings.Count);

            // The last Task may not go while other blocks need it.
            Assert.False(f.Db.CanDeleteTaskTag(f.Main, task));
            f.AddTask(2);
            Assert.True(f.Db.CanDeleteTaskTag(f.Main, task));

            Assert.True(f.Db.CanDeleteAssociation(f.Main, link, log));
            // A link that is not in the chain cannot be deleted.
            Assert.False(f.Db.CanDeleteAssociation(f.Main, new Association { ID = 9 }, log));
        }

        [Fact]
        public void MacroTemplate_GetsFreeNumberLabelAndJacks()
        {
            var f = new DbFixture();
            var macro = f.Db.BuildMacroTemplate();
            // The new macro type gets user type 2, number 103 and a label that no existing type
            // uses and that passes the label rule.
            Assert.Equal(2, macro.UserType);
            Assert.Equal(103, macro.Num);
            Assert.DoesNotContain(f.Db.Data.Template.TemplTagTypes, a => a.Label == macro.Label);
            Assert.True(CommonEntity.IsAllowOnRuleLabel(macro.Label));

            var constants = f.Db.BuildMacroTemplateConstants(macro);
            var defaults = new ListDefaults();
            f.Db.BuildMacroTemplateDefaults(defaults, constants.Cast<CustomTemplProperty>().ToList());
            // The default built for constant number 1 is 1.
            Assert.Equal("1", defaults.Single(a => a.OwnerTempl.Num == 1).Value);
            Assert.Equal(DatabaseService.MacroPointCount, f.Db.BuildMacroTemplateInputs(macro).Count);
            // The jack lists are built per macro type; the inputs number
            // DatabaseService.MacroPointCount, and each output points back at the macro.
            Assert.All(f.Db.BuildMacroTemplateOutputs(macro), a => Assert.Same(macro, a.UnitType));
        }

        /// <summary>
        /// Leading digits, spaces and empty labels are refused; a leading underscore and digits
        /// after the first character are accepted.
        /// </summary>
        [Theory]
        [InlineData("Task", true)]
        [InlineData("_my_Macro2", true)]
        [InlineData("2Task", false)]
        [InlineData("Ma cro", false)]
        [InlineData("", false)]
        public void IsAllowOnRuleLabel_AcceptsIdentifiers(string label, bool allowed)
        {
            Assert.Equal(allowed, CommonEntity.IsAllowOnRuleLabel(label));
        }

        [Fact]
        public void ProjectData_SurvivesJsonWithSharedObjects()
        {
            var f = new DbFixture();
            var and1 = f.AddTag(f.Main, f.And);
            var and2 = f.AddTag(f.Main, f.And);
            f.AddConstant(f.Main, and1, f.AndMode, "$2");
            f.Main.Parameters.Add(new Parameter { ID = 1, Tag = and2, TemplProperty = f.P1, Value = new DataValue("2.5", ValueTypes.RO) });
            f.Main.Associations.Add(new Association { ID = 1, Source = and1, SrcOut = f.Out, Destination = and2, DstIn = f.In1, PrepFlags = 1 });

            // Objects keeps shared instances shared through $id and $ref, and
            // TypeNameHandling.Auto writes $type where the runtime type differs from the declared
            // one, so subtypes come back as themselves.
            var settings = new JsonSerializerSettings { PreserveReferencesHandling = PreserveReferencesHandling.Objects, TypeNameHandling = TypeNameHandling.Auto };
            var data = JsonConvert.DeserializeObject<DataRepository>(JsonConvert.SerializeObject(f.Db.Data, settings), settings);
            var main = data.MainChain;

            // Constants and links point at the restored tags themselves, and tags at the restored
            // template types.
            Assert.Same(main.Tags[0], main.Constants[0].Tag);
            Assert.Same(main.Tags[1], main.Associations[0].Destination);
            // In this fixture, template type index 2 is AND and index 4 is the macro chain's type.
            Assert.Same(data.Template.TemplTagTypes[2], main.Tags[0].UnitType);
            Assert.Same(main.Tags[0].UnitType.TemplInputs[0], main.Associations[0].DstIn);
            Assert.Same(data.Template.TemplTagTypes[4], data.MacroGroups[0].MacroTagType);
            // The constant stored from $2 reads back as byte 2.
            Assert.Equal(new ConstantValue(2, ConstantTypes.Byte), main.Constants[0].Value);
            Assert.Equal(2.5, main.Parameters[0].Value.Value);
            Assert.Equal(ValueTypes.RO, main.Parameters[0].Value.DataType);
        }

        [Fact]
        public void TemplateHash_SurvivesStorageAndSeesChanges()
        {
            var f = new DbFixture();
            var cfg = f.Db.Data.DeviceInfo;
            string hash = TemplStreamOperation.ComputeHash(f.Db.Data.Template, cfg);

            var settings = new JsonSerializerSettings { PreserveReferencesHandling = PreserveReferencesHandling.Objects, TypeNameHandling = TypeNameHandling.Auto };
            var loaded = JsonConvert.DeserializeObject<TemplDataRepository>(JsonConvert.SerializeObject(f.Db.Data.Template, settings), settings);
            // The template hash is the same after a JSON round trip.
            Assert.Equal(hash, TemplStreamOperation.ComputeHash(loaded, cfg));
            // AND's third constant keeps its TemplValueTypeConst subtype, which the $type written
            // by TypeNameHandling.Auto preserves.
            Assert.IsType<TemplValueTypeConst>(loaded.TemplTagTypes.Find(a => a.Label == "AND").TemplConstants[2].ConstantType);

            loaded.TemplTagTypes[0].TemplConstants[0].Num = 7;
            // Changing one constant number changes the hash.
            Assert.NotEqual(hash, TemplStreamOperation.ComputeHash(loaded, cfg));

            var lang = new TemplDataLanguage { Names = { new TemplNameTranslate { SourceName = "И", TargetName = "And" } } };
            string langHash = TemplStreamOperation.ComputeLanguageHash(lang);
            lang.Names[0].TargetName = "Or";
            // Changing a target name changes the dictionary hash.
            Assert.NotEqual(langHash, TemplStreamOperation.ComputeLanguageHash(lang));
        }
    }
}

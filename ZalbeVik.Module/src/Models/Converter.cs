/*
 * Converts a source document, with its macro template documents and stencil library, into a
 * destination document whose template may differ, rebinding every element to the destination
 * template by label. ExportDocument and the import methods share one path. Macro types are first
 * ordered so that nested ones come first, then rebuilt in the destination by TransferMacroTagType,
 * and each macro template document is copied with TransferDocument. After that the library goes
 * through TransferLibrary and TranferBook, and for export the main document goes through
 * TransferDocument before being saved as JSON. Inside TransferDocument a tag shape has to be
 * converted before its connection points and associations, because they find their new tag through
 * PackedTag.Tag, which TransferTag fills in. Any element that fails is logged and removed together
 * with the shapes under it.
 */
using IxmeDex.Core;
using IxmeDex.DbAccess;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using IxmeDex.Files;
using IxmeDex.DOM;
using Drawio.Stencils;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZalbeVik.Module.Models
{
    /// <summary>
    /// Holds one source/destination pair and the dialog and log services for a whole conversion.
    /// Every public method reads srcDocum and adds pages, tags, macro types, chains or books to
    /// dstDocum.
    /// </summary>
    public class Converter
    {
        /// <summary>
        /// Raised only by ImportMacroTemplDocument when the user chooses to replace an existing
        /// macro type. It fires after that type's chain has been cleared and its macro documents
        /// removed, and carries the replaced type with a null second argument.
        /// </summary>
        public event EventHandler<MacroDocumentEventArgs> OnMacroDocumentDel;

        /// <summary>
        /// Read from, but not left untouched: ReplaceTypeLabelInLibrary renames unit type labels on
        /// its library shapes, and the import path appends "_" to its macro type labels.
        /// </summary>
        private Document srcDocum;

        /// <summary>
        /// Receives all converted output: pages and shapes, tags in its chain, new macro types and
        /// defaults in its template, macro chains, macro documents and library books.
        /// </summary>
        private Document dstDocum;

        private IDialogService dialogSrvc;

        private ILogService logSrvc;

        /// <summary>
        /// Any null argument throws ArgumentNullException, so no method below checks these four
        /// fields for null.
        /// </summary>
        public Converter(Document srcDocum, Document dstDocum, IDialogService dialogService, ILogService logService)
        {
            this.srcDocum = srcDocum ?? throw new ArgumentNullException(nameof(srcDocum));
            this.dstDocum = dstDocum ?? throw new ArgumentNullException(nameof(dstDocum));
            this.dialogSrvc = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            this.logSrvc = logService ?? throw new ArgumentNullException(nameof(logService));
        }

        /// <summary>
        /// Gives a newly created tag its template defaults before source values are copied over
        /// them. It joins the template Defaults with the tag's unit type constants and then
        /// characteristics, adding one entry with a freshly generated ID per match. Parameters are
        /// added only when the chain is not a macro template chain. Nothing here checks for
        /// existing entries, so it is meant for a tag that has just been added; the Set*ForTag
        /// methods later update these same entries.
        /// </summary>
        private void SetDefaultsForTag(Editor editor, GenericTag sourceTag, LogicChain logicChain)
        {
            // The join pairs each default with the constant template that owns it, and the Where
            // keeps only pairs whose template belongs to this tag's unit type.
            foreach (var item in editor.Document.Data.Template.Defaults
                .Join(sourceTag.UnitType.TemplConstants, def => def.OwnerTempl, templ => templ, (def, templ) => new { def, templ })
                .Where(a => a.templ.UnitType.Equals(sourceTag.UnitType)).Select(a => a.def))
            {
                // Constant templates numbered 2 get a default only when the editor works on the
                // main document; in a macro template document they are skipped.
                if (editor.IsMainDoc || item.OwnerTempl.Num != 2)
                {
                    ConstantValue cnst_val = new ConstantValue(item.Value, ((TemplConstant)item.OwnerTempl).ConstantType.ConstantType);
                    // Each constant takes its own ID from GenerateConstantID on this chain, so IDs
                    // are issued one per added entry in loop order.
                    Constant constant = new Constant()
                    {
                        Tag = sourceTag,
                        TemplProperty = (TemplConstant)item.OwnerTempl,
                        Value = new ConstantValue(item.Value, ((TemplConstant)item.OwnerTempl).ConstantType.ConstantType),
                        ID = editor.DBService.GenerateConstantID(logicChain),
                    };
                    logicChain.Constants.Add(constant);
                }
            }
            // Characteristic defaults have no Num filter and are added for every matching template
            // in both main and macro documents.
            foreach (var item in editor.Document.Data.Template.Defaults
                .Join(sourceTag.UnitType.TemplCharacters, def => def.OwnerTempl, templ => templ, (def, templ) => new { def, templ })
                .Where(a => a.templ.UnitType.Equals(sourceTag.UnitType)).Select(a => a.def))
            {
                logicChain.Characters.Add(new Character()
                {
                    Tag = sourceTag,
                    TemplProperty = (TemplCharacter)item.OwnerTempl,
                    Value = item.Value,
                    ID = editor.DBService.GenerateCharacterID(logicChain),
                });
            }

            // A non-null MacroTagType marks a macro template chain, which gets no default
            // parameters here. Source parameters are still added later through SetParameterForTag.
            if(logicChain.MacroTagType == null)
            {
                foreach (var item in sourceTag.UnitType.TemplParams)
                {
                    // Find takes the first default owned by this parameter template. If there is
                    // none, the text "0" is parsed into the parameter's value type instead.
                    DefaultItem defParamDefault = editor.Document.Data.Template.Defaults.Find(a => a.OwnerTempl.Equals(item));
                    DataValue param_val = new DataValue((defParamDefault != null) ? defParamDefault.Value : "0", item.ParamType.ValueType);

                    logicChain.Parameters.Add(new Parameter()
                    {
                        Tag = sourceTag,
                        TemplProperty = item,
                        Value = param_val,
                        ID = editor.DBService.GenerateParameterID(logicChain),
                    });
                }
            }
        }

        /// <summary>
        /// Upserts by the pair of tag and constant template. If SetDefaultsForTag already made a
        /// constant for that pair, only its Value is replaced; otherwise a new constant with a
        /// fresh ID is added. This way a source value overrides a default instead of adding a
        /// second entry.
        /// </summary>
        private void SetConstForTag(Editor editor, GenericTag sourceTag, LogicChain logicChain, TemplConstant templConstant, ConstantValue cnst_val)
        {
            Constant constant = logicChain.Constants.Find(a => a.Tag.Equals(sourceTag) && a.TemplProperty.Equals(templConstant));
            if (constant != null)
            {
                constant.Value = cnst_val;
            }
            else
            {
                constant = new Constant()
                {
                    Tag = sourceTag,
                    TemplProperty = templConstant,
                    Value = cnst_val,
                    ID = editor.DBService.GenerateConstantID(logicChain),
                };
                logicChain.Constants.Add(constant);
            }
        }

        /// <summary>
        /// Same upsert as SetConstForTag for characteristics, matched on tag and characteristic
        /// template. The value is stored as the raw string without any parsing.
        /// </summary>
        private void SetCharacterForTag(Editor editor, GenericTag sourceTag, LogicChain logicChain, TemplCharacter templCharacter, String chrct_val)
        {
            Character character = logicChain.Characters.Find(a => a.Tag.Equals(sourceTag) && a.TemplProperty.Equals(templCharacter));
            if (character != null)
            {
                character.Value = chrct_val;
            }
            else
            {
                character = new Character()
                {
                    Tag = sourceTag,
                    TemplProperty = templCharacter,
                    Value = chrct_val,
                    ID = editor.DBService.GenerateCharacterID(logicChain),
                };
                logicChain.Characters.Add(character);
            }
        }

        /// <summary>
        /// Same upsert for parameters. The value must already be a parsed DataValue, which
        /// TransferTag gets from CheckDataValue.
        /// </summary>
        private void SetParameterForTag(Editor editor, GenericTag sourceTag, LogicChain logicChain, TemplParam templParameter, DataValue prmt_val)
        {
            Parameter parameter = logicChain.Parameters.Find(a => a.Tag.Equals(sourceTag) && a.TemplProperty.Equals(templParameter));
            if (parameter != null)
            {
                parameter.Value = prmt_val;
            }
            else
            {
                parameter = new Parameter()
                {
                    Tag = sourceTag,
                    TemplProperty = templParameter,
                    Value = prmt_val,
                    ID = editor.DBService.GenerateParameterID(logicChain),
                };
                logicChain.Parameters.Add(parameter);
            }
        }

        /// <summary>
        /// Builds a live GenericTag in logicChain from a packed source tag and returns it, or
        /// returns null when the tag can't be created. The checks run in order: the unit type must
        /// be found by label, the Task instance limit, then CanCreateTag. The tag then gets an ID
        /// and template defaults, and the source constants, characteristics and parameters are laid
        /// over them. A property that is unknown or fails to parse is logged and skipped, but does
        /// not reject the tag.
        /// </summary>
        private GenericTag TransferTag(Editor editor, PackedTag sourceTag, LogicChain logicChain)
        {
            // The destination type is matched by Label only, so a source type and a destination
            // type with the same label count as the same type even if their definitions differ.
            TemplTagType new_unit_type = editor.DBService.Data.Template.TemplTagTypes.Find(
                a => a.Label.Equals(sourceTag.UnitType.Label));
            if (new_unit_type == null)
            {
                logSrvc.Error(this, $"{string.Format(Culture.Strings.InvalidUntypeError, sourceTag.UnitType.Label)} " +
                    $"{string.Format(Culture.Strings.TagNotTransferError, sourceTag.UnitType.Label, sourceTag.Tag.ID)}", null);
                return null;
            }
            // check Task-unit limit
            if (sourceTag.Label.Equals("Task"))
            {
                ViewCtrlItem viewCtrl = editor.DBService.Data.Template.ViewCtrls.Find(a => a.OwnerTempl.Equals(new_unit_type));
                // The null-conditional yields null when the packed tag has no constant labelled
                // NumTask, which skips the limit check.
                Constant cnstNumTask = sourceTag.Constants.Find(a => a.Label.Equals("NumTask"))?.constant;
                if (cnstNumTask != null && cnstNumTask.Value != null && viewCtrl != null && viewCtrl.HasInstanceMaxAttribute() != null)
                {
                    byte numTask = Convert.ToByte(cnstNumTask.Value);
                    ViewInstanceMaxCmdItem instanceMax = viewCtrl.HasInstanceMaxAttribute();
                    if (Convert.ToByte(instanceMax.Val) <= numTask)
                    {
                        sourceTag.Constants.RemoveAll(a => a.TemplProperty.Label.Equals("NumTask") && Convert.ToByte(a.StringValue) == numTask);
                        editor.DBService.Data.MainChain.Constants.RemoveAll(a => a.TemplProperty.Label.Equals("NumTask") && Convert.ToByte(a.Value) == numTask);

                        logSrvc.Error(this, string.Format(Culture.Strings.TaskNoTransferError, numTask), null);
                        return null;

                    }
                }
            }
            // Checked before any ID is generated or the tag is added to the chain, so a refusal
            // here leaves logicChain unchanged.
            if (!editor.DBService.CanCreateTag(logicChain, new_unit_type))
            {
                logSrvc.Error(this, string.Format(Culture.Strings.TagNotTransferError, sourceTag.UnitType.Label, sourceTag.Tag.ID), null);
                return null;
            }
            GenericTag genericTag = null;
            // The tag is added to logicChain before SetDefaultsForTag, which creates constants,
            // characteristics and parameters that point at it. An ID generation failure here is
            // logged and makes the method return null.
            try
            {
                genericTag = new GenericTag()
                {
                    UnitType = new_unit_type,
                    ID = editor.DBService.GenerateTagID(logicChain),
                };
                logicChain.Tags.Add(genericTag);
                SetDefaultsForTag(editor, genericTag, logicChain);
            }
            catch(Exception ex)
            {
                if(ex is DatabaseGenerationIDExeption)
                {
                    logSrvc.Error(this, ex.Message, null);
                    return null;
                }
            }

            // set constants
            foreach (var cnst in sourceTag.Constants)
            {
                TemplConstant templ_cnst = new_unit_type.TemplConstants.Find(a => a.Label.Equals(cnst.Label));
                if (templ_cnst == null)
                {
                    logSrvc.Error(this, string.Format(Culture.Strings.InvalidConstantError, new_unit_type.Label, 
                        sourceTag.Tag.ID, cnst.Label), null);
                    continue;
                }
                // Constant templates numbered 1 are not copied onto unit types that
                // CheckDependUnitType reports, so such a tag keeps whatever SetDefaultsForTag gave
                // it.
                if (templ_cnst.Num == 1 && editor.DBService.CheckDependUnitType(new_unit_type))
                {
                    continue;
                }

                ConstantValue cnst_val;
                try
                {
                    // CheckConstantValue parses the source text against the new tag and chain. Any
                    // exception becomes a logged cast error that includes the raw text and the
                    // exception message, and that constant is skipped.
                    cnst_val = editor.DBService.CheckConstantValue(cnst.StringValue, logicChain, genericTag, templ_cnst);
                }
                catch (Exception e)
                {
                    logSrvc.Error(this, string.Format(Culture.Strings.ConstantCastError, templ_cnst.Label, sourceTag.Tag.ID, cnst.StringValue, e.Message), null);
                    continue;
                }
                SetConstForTag(editor, genericTag, logicChain, templ_cnst, cnst_val);
            }

            // set chraracteristic
            foreach (var chrt in sourceTag.Characters)
            {
                TemplCharacter templ_chrt = new_unit_type.TemplCharacters.Find(a => a.Label.Equals(chrt.Label));
                if (templ_chrt == null)
                {
                    logSrvc.Error(this, string.Format(Culture.Strings.InvalidCharacteristicError, new_unit_type.Label,
                        sourceTag.Tag.ID, chrt.Label), null);
                    continue;
                }

                SetCharacterForTag(editor, genericTag, logicChain, templ_chrt, chrt.StringValue);
            }

            // set parameters
            foreach (var prmt in sourceTag.Parameters)
            {
                TemplParam templ_prmt = new_unit_type.TemplParams.Find(a => a.Label.Equals(prmt.Label));
                if (templ_prmt == null)
                {
                    logSrvc.Error(this, string.Format(Culture.Strings.InvalidParameterError, new_unit_type.Label,
                        sourceTag.Tag.ID, prmt.Label), null);
                    continue;
                }
                DataValue prmt_val;
                try
                {
                    prmt_val = editor.DBService.CheckDataValue(prmt.StringValue, logicChain, genericTag, templ_prmt);
                }
                catch (Exception e)
                {
                    logSrvc.Error(this, string.Format(Culture.Strings.ParameterCastError, templ_prmt.Label, sourceTag.Tag.ID, prmt.StringValue, e.Message), null);
                    continue;
                }

                SetParameterForTag(editor, genericTag, logicChain, templ_prmt, prmt_val);
            }

            // The caller stores the result in PackedTag.Tag, and a null result makes the caller
            // drop the shape.
            return genericTag;
        }

        /// <summary>
        /// Used for library stencils, where shapes stay packed. It builds a new PackedTag with the
        /// source label and the destination unit type found by label, and rebinds each constant,
        /// characteristic and parameter to the destination template with the same label. Only a
        /// missing unit type is logged. Properties without a label match are dropped silently by
        /// the inner joins; for example, if the source has constants A and B and the target type
        /// has only A, the result has A.
        /// </summary>
        private PackedTag RepackedTag(PackedTag sourceTag, DataRepository repository)
        {
            TemplTagType unit_type = repository.Template.TemplTagTypes.Find(a => a.Label.Equals(sourceTag.UnitType.Label));
            if (unit_type == null)
            {
                logSrvc.Error(this, string.Format(Culture.Strings.InvalidUntypeError, sourceTag.UnitType.Label), null);
                return null;
            }

            PackedTag newPackedTag = new PackedTag()
            {
                Label = sourceTag.Label,
                UnitType = unit_type
            };

            // set constants
            List<PackedConstant> new_constants = (from cnst in sourceTag.Constants
                                                     join tmp_cnst in unit_type.TemplConstants on cnst.Label equals tmp_cnst.Label
                                                     select new PackedConstant()
                                                     {
                                                         TemplProperty = tmp_cnst,
                                                         Label = cnst.Label,
                                                         ValueType = cnst.ValueType,
                                                         StringValue = cnst.StringValue
                                                     }).ToList();

            newPackedTag.Constants = new_constants ?? new List<PackedConstant>();

            // set chraracteristic
            List<PackedCharacter> new_chraracteristics = (from chrt in sourceTag.Characters
                                                          join tmp_chrt in unit_type.TemplCharacters on chrt.Label equals tmp_chrt.Label
                                                          select new PackedCharacter()
                                                          {
                                                              TemplProperty = tmp_chrt,
                                                              Label = chrt.Label,
                                                              StringValue = chrt.StringValue
                                                          }).ToList();

            newPackedTag.Characters = new_chraracteristics ?? new List<PackedCharacter>();

            // set parameters
            List<PackedParameter> new_parameters = (from prmt in sourceTag.Parameters
                                                    join tmp_prmt in unit_type.TemplParams on prmt.Label equals tmp_prmt.Label
                                                    select new PackedParameter()
                                                    {
                                                        TemplProperty = tmp_prmt,
                                                        Label = prmt.Label,
                                                        ValueType = prmt.ValueType,
                                                        StringValue = prmt.StringValue
                                                    }).ToList();

            newPackedTag.Parameters = new_parameters ?? new List<PackedParameter>();

            return newPackedTag;
        }

        /// <summary>
        /// Returns null without logging for entity kinds other than Input and Output, or when no
        /// template input/output has the same label. The template is looked up on
        /// packedTag.UnitType, so the point is bound to whatever type its parent packed tag carries
        /// at that moment.
        /// </summary>
        private PackedConnectionPoint RepackedConnectionPoint(PackedConnectionPoint sourceConnPnt, PackedTag packedTag, DataRepository repository)
        {
            if(sourceConnPnt.EntityKind != EntityKinds.Input && sourceConnPnt.EntityKind != EntityKinds.Output)
            {
                return null;
            }
            CustomTemplProperty tmpl = null;
            if (sourceConnPnt.EntityKind == EntityKinds.Input)
            {
                tmpl = packedTag.UnitType.TemplInputs.Find(a => a.Label.Equals(sourceConnPnt.Label));
            }
            if (sourceConnPnt.EntityKind == EntityKinds.Output)
            {
                tmpl = packedTag.UnitType.TemplOutputs.Find(a => a.Label.Equals(sourceConnPnt.Label));
            }

            if (tmpl == null)
            {
                return null;
            }

            PackedConnectionPoint point = new PackedConnectionPoint()
            {
                TemplProperty = tmpl,
                Label = tmpl.Label,
                EntityKind = sourceConnPnt.EntityKind,
                Tag = packedTag,
            };

            return point;
        }

        /// <summary>
        /// Needs the parent tag to have been transferred already: its PackedTag.Tag must be set and
        /// present in logicChain, otherwise null is returned. The input or output is then found by
        /// label on the new tag's unit type. A mismatch is logged with the old tag ID and returns
        /// null.
        /// </summary>
        private ConnectionPoint TransferConnectionPoint(PackedConnectionPoint sourceConnPnt, LogicChain logicChain)
        {
            if (sourceConnPnt.Tag.Tag == null || 
                logicChain.Tags.Find(a => a.Equals(sourceConnPnt.Tag.Tag)) == null)
            {
                return null;
            }
            if (sourceConnPnt.EntityKind != EntityKinds.Input && sourceConnPnt.EntityKind != EntityKinds.Output)
            {
                return null;
            }
            CustomTemplProperty tmpl = null;
            if (sourceConnPnt.EntityKind == EntityKinds.Input)
            {
                tmpl = sourceConnPnt.Tag.Tag.UnitType.TemplInputs.Find(a => a.Label.Equals(sourceConnPnt.Label));
                if (tmpl == null)
                {
                    logSrvc.Error(this, string.Format(Culture.Strings.InvalidInputError, sourceConnPnt.Tag.Tag.UnitType.Label,
                        sourceConnPnt.Tag.OldTag.ID, sourceConnPnt.TemplProperty.Label), null);
                    return null;
                }
            }
            if (sourceConnPnt.EntityKind == EntityKinds.Output)
            {
                tmpl = sourceConnPnt.Tag.Tag.UnitType.TemplOutputs.Find(a => a.Label.Equals(sourceConnPnt.Label));
                if (tmpl == null)
                {
                    logSrvc.Error(this, string.Format(Culture.Strings.InvalidOutputError, sourceConnPnt.Tag.Tag.UnitType.Label,
                        sourceConnPnt.Tag.OldTag.ID, sourceConnPnt.TemplProperty.Label), null);
                    return null;
                }
            }

            // The new point refers to the destination GenericTag and its template property, not to
            // anything from the source.
            ConnectionPoint point = new ConnectionPoint(sourceConnPnt.Tag.Tag, tmpl);

            return point;
        }

        /// <summary>
        /// The caller has already ordered the endpoints so that srcConPnt is the output side. The
        /// as casts give null for SrcOut or DstIn when an endpoint's template is not of the
        /// expected kind. Flags and quality mask are copied unchanged.
        /// </summary>
        private PackedAssociation RepackedAssociation(
            PackedAssociation packedAssociation, PackedConnectionPoint srcConPnt, PackedConnectionPoint dstConPnt)
        {
            PackedAssociation newPackedAssociation = new PackedAssociation()
            {
                Source = srcConPnt.Tag,
                SrcOut = srcConPnt.TemplProperty as TemplOutput,
                SrcOutLabel = srcConPnt.Label,
                Destination = dstConPnt.Tag,
                DstIn = dstConPnt.TemplProperty as TemplInput,
                DstInLabel = dstConPnt.Label,
                PrepFlags = packedAssociation.PrepFlags,
                QualityMask = packedAssociation.QualityMask,
            };

            return newPackedAssociation;
        }

        /// <summary>
        /// Turns a packed association into a live one in logicChain. Both end tags must already be
        /// transferred and present in the chain, and the output and input are looked up again by
        /// the stored labels on the new tags' unit types. Any failure is logged with the source
        /// association ID and returns null.
        /// </summary>
        private Association TransferAssociation(Editor editor, PackedAssociation sourceAssociation, LogicChain logicChain)
        {
            if(sourceAssociation.Source.Tag == null || logicChain.Tags.Find(a => a.Equals(sourceAssociation.Source.Tag)) == null)
            {
                logSrvc.Error(this, $"{string.Format(Culture.Strings.AssociationNoTransferError, sourceAssociation.association.ID)} " +
                    $"{string.Format(Culture.Strings.InvalidSourceTagError, sourceAssociation.Source.Label)}", null);
                return null;
            }
            if (sourceAssociation.Destination.Tag == null || logicChain.Tags.Find(a => a.Equals(sourceAssociation.Destination.Tag)) == null)
            {
                logSrvc.Error(this, $"{string.Format(Culture.Strings.AssociationNoTransferError, sourceAssociation.association.ID)} " +
                    $"{string.Format(Culture.Strings.InvalidTargetTagError, sourceAssociation.Destination.Label)}", null);
                return null;
            }
            TemplOutput tmpl_output = sourceAssociation.Source.Tag.UnitType.TemplOutputs.Find(a => a.Label.Equals(sourceAssociation.SrcOutLabel));
            if (tmpl_output == null)
            {
                logSrvc.Error(this, $"{string.Format(Culture.Strings.AssociationNoTransferError, sourceAssociation.association.ID)} " +
                    $"{string.Format(Culture.Strings.InvalidOutputError, sourceAssociation.Source.Tag.UnitType.Label, 
                        sourceAssociation.Source.Tag.ID, sourceAssociation.SrcOutLabel)}", null);
                return null;
            }
            TemplInput tmpl_input = sourceAssociation.Destination.Tag.UnitType.TemplInputs.Find(a => a.Label.Equals(sourceAssociation.DstInLabel));
            if (tmpl_input == null)
            {
                logSrvc.Error(this, $"{string.Format(Culture.Strings.AssociationNoTransferError, sourceAssociation.association.ID)} " +
                    $"{string.Format(Culture.Strings.InvalidInputError, sourceAssociation.Destination.Tag.UnitType.Label, 
                        sourceAssociation.Destination.Tag.ID, sourceAssociation.DstInLabel)}", null);
                return null;
            }
            Association newAssociation = new Association()
            {
                Source = sourceAssociation.Source.Tag,
                SrcOut = tmpl_output,
                Destination = sourceAssociation.Destination.Tag,
                DstIn = tmpl_input,
                PrepFlags = sourceAssociation.PrepFlags,
                QualityMask = sourceAssociation.QualityMask,
                ID = editor.DBService.GenerateAssociationID(logicChain),
            };
            logicChain.Associations.Add(newAssociation);
            // If GetExcludedProperty returns a Parameter for the newly connected destination
            // input, that parameter is removed from the chain; any other kind of result is left in
            // place.
            object excludedProperty = editor.GetExcludedProperty(newAssociation.Destination, newAssociation.DstIn);
            if(excludedProperty != null && excludedProperty is Parameter)
            {
                logicChain.Parameters.Remove((Parameter)excludedProperty);
            }

            return newAssociation;
        }

        /// <summary>
        /// Copies one library book into the destination library. The new MacroBook is added before
        /// any stencil is processed, so a book whose stencils all fail still stays in the library,
        /// empty. Each stencil's selection is deep-copied into a fragment and its shape data is
        /// repacked in place against the destination template. Shapes that fail, or whose parent
        /// was removed, are deleted. A stencil left with no shapes is logged and not added.
        /// </summary>
        private void TranferBook(Book srcBook, Editor srcEditor, Document dstDocum)
        {
            logSrvc.Info(this, string.Format(Culture.Strings.StartBookConvertation, srcBook.Title), null);

            // The book's document shares the destination's Data and Chain, so repacked tags refer
            // to the destination template.
            Document destinationDocumBook = new Document(dstDocum.GridStep, dstDocum.Data, dstDocum.Chain);
            destinationDocumBook.Name = srcBook.Title;

            MacroBook mcBook = new MacroBook(destinationDocumBook);

            dstDocum.Library.books.Add(mcBook);

            foreach (Stencil stencil in srcBook.stencils)
            {
                Drawio.PageFragment fragment = new Drawio.PageFragment(stencil.Selected, true, true);
                if (fragment == null || fragment.deepList == null)
                {
                    continue;
                }
                Drawio.Shape deep_copy = null;
                // The index moves forward only when a shape is kept. Removing a shape shifts the
                // next one into the same index, so no shape is skipped.
                for(int i = 0; i < fragment.deepList.Count;)
                {
                    deep_copy = fragment.deepList[i];

                    bool kept = false;
                    bool restored = true;
                    // convert
                    if (deep_copy.Data is PackedTag)
                    {
                        PackedTag newPackedTag = RepackedTag(deep_copy.Data as PackedTag, dstDocum.Data);
                        if (newPackedTag == null)
                        {
                            restored = false;
                        }
                        else
                        {
                            deep_copy.Data = newPackedTag;
                        }
                    }
                    // A connection point takes its template from the parent shape's data, so it
                    // binds to the repacked type only when the parent was repacked earlier in the
                    // list.
                    if (restored && deep_copy.Data is PackedConnectionPoint)
                    {
                        PackedConnectionPoint newPackedPoint = RepackedConnectionPoint(deep_copy.Data as PackedConnectionPoint, 
                            deep_copy.Parent.Data as PackedTag, dstDocum.Data);
                        if (newPackedPoint == null)
                        {
                            restored = false;
                        }
                        else
                        {
                            deep_copy.Data = newPackedPoint;
                        }
                    }
                    if (restored && deep_copy.Data is PackedAssociation)
                    {
                        // An association shape survives only as a connector whose two jacks both
                        // carry packed connection points; otherwise it is dropped.
                        if ((deep_copy as Drawio.Shapes.ConnShape).srcJack == null ||
                            !((deep_copy as Drawio.Shapes.ConnShape).srcJack.Data is PackedConnectionPoint) ||
                            (deep_copy as Drawio.Shapes.ConnShape).dstJack == null ||
                            !((deep_copy as Drawio.Shapes.ConnShape).dstJack.Data is PackedConnectionPoint))
                        {
                            restored = false;
                        }
                        else
                        {
                            PackedConnectionPoint srcConPnt = (deep_copy as Drawio.Shapes.ConnShape).srcJack.Data as PackedConnectionPoint;
                            PackedConnectionPoint dstConPnt = (deep_copy as Drawio.Shapes.ConnShape).dstJack.Data as PackedConnectionPoint;

                            // Whichever jack is an Output becomes the source. A connector drawn
                            // from an input to an output therefore has its ends swapped, so that
                            // SrcOut is the output and DstIn the input.
                            PackedAssociation packedAssociation = RepackedAssociation(deep_copy.Data as PackedAssociation,
                                srcConPnt.EntityKind == EntityKinds.Output ? srcConPnt : dstConPnt,
                                srcConPnt.EntityKind == EntityKinds.Output ? dstConPnt : srcConPnt);

                            if (packedAssociation == null)
                            {
                                restored = false;
                            }
                            else
                            {
                                deep_copy.Data = packedAssociation;
                            }
                        }
                    }

                    // A shape is kept only if it was restored and its parent is still in the list.
                    // Because removed shapes leave the list, the later children of a dropped shape
                    // fail this test too; for example, a tag that can't be repacked takes its
                    // connection point shapes with it.
                    if (restored && (deep_copy.Parent == null || fragment.deepList.Find(a => a.Equals(deep_copy.Parent)) != null))
                    {
                        kept = true;
                    }

                    // delete the node of the tree that could not be restored
                    if (kept)
                    {
                        i++;
                    }
                    else
                    {
                        // Links from other shapes in the list to this one are cleared before it is
                        // removed, so no kept connector points at a deleted shape.
                        srcEditor.DeleteShapeLinks(deep_copy, fragment.deepList);
                        fragment.deepList.Remove(deep_copy);
                    }
                }

                if(fragment.deepList.Count == 0)
                {
                    logSrvc.Error(this, string.Format(Culture.Strings.StencilNoTransferError, stencil.Title), null);
                    continue;
                }

                // Only the surviving shapes of the fragment become the stencil, under the source
                // stencil's title.
                MacroStencil mcStencil = new MacroStencil(mcBook, stencil.Title, fragment);
                mcBook.AddStencil(mcStencil);
            }

            logSrvc.Info(this, string.Format(Culture.Strings.EndBookConvertation, srcBook.Title), null);
        }

        /// <summary>
        /// One editor over the source document serves all books; TranferBook uses it only to clear
        /// links of removed shapes.
        /// </summary>
        private void TransferLibrary(Document srcDocum, Document dstDocum)
        {
            Editor srcEditor = new Editor(srcDocum, 1, dialogSrvc, logSrvc, null);

            foreach (Book book in srcEditor.Document.Library.books)
            {
                TranferBook(book, srcEditor, dstDocum);
            }
        }

        /// <summary>
        /// Copies every shape of a source document into a destination document that already has its
        /// chain. Destination pages are made to match the source page names. Then each copied shape
        /// is converted in list order: tags become GenericTags, connection points and jump
        /// associations are resolved against points converted earlier, and associations are
        /// rebuilt. Failures are removed along with the shapes beneath them. Finally tag orders are
        /// renumbered, jump destinations are updated and the shapes are placed on pages by name.
        /// </summary>
        private void TransferDocument(Document srcDocum, Document dstDocum)
        {
            Editor srcEditor = new Editor(srcDocum, 1, dialogSrvc, logSrvc, null);

            // Each entry pairs a copied shape with the source page it came from. The pairs are
            // converted and filtered in this same list.
            List<ShapePage> shapePages = srcEditor.FullCopy();

            foreach (ShapePage page_convert in shapePages)
            {
                // A page is created only when no destination page has that name; an existing page
                // with the same name is reused, and the shapes are appended to it.
                if (dstDocum.Pages.Find(a => a.Name.Equals(page_convert.page.Name)) == null)
                {
                    dstDocum.Pages.Add(new Drawio.Page(dstDocum, page_convert.page.Width,
                     page_convert.page.Height, page_convert.page.Name)
                    {
                        Color = page_convert.page.Color,
                    });
                }
            }
            // Makes sure there is at least one destination page. It takes the first source page's
            // size and color and the default page name numbered 1.
            if(dstDocum.Pages.Count == 0)
            {
                dstDocum.Pages.Add(new Drawio.Page(dstDocum, srcEditor.Document.Pages[0].Width, srcEditor.Document.Pages[0].Height, 
                    string.Format(Culture.Strings.PageDefaultName, 1))
                {
                    Color = srcEditor.Document.Pages[0].Color,
                });
            }

            // This editor works on the destination, and its DBService supplies the IDs and value
            // checks used by TransferTag and TransferAssociation.
            Editor dstEditor = new Editor(dstDocum, 1, dialogSrvc, logSrvc, null);

            // Collects the packed tags that were transferred successfully, so their new tags can
            // be renumbered after the loop.
            List<PackedTag> tags = new List<PackedTag>();

            for (int i = 0; i < shapePages.Count;)
            {
                bool kept = false;
                bool restored = true;
                Drawio.Shape deep_copy = shapePages[i].shape;

                // convert
                if (deep_copy.Data is PackedTag)
                {
                    PackedTag packedTag = deep_copy.Data as PackedTag;
                    // The new tag is stored on the packed source tag itself. Later connection
                    // points and associations reach their tag through this field, which is why a
                    // tag shape must be processed before them.
                    packedTag.Tag = TransferTag(dstEditor, deep_copy.Data as PackedTag, dstDocum.Chain);
                    if (packedTag.Tag == null)
                    {
                        restored = false;
                    }
                    else
                    {
                        // From here on the shape holds the live GenericTag instead of the packed
                        // one.
                        deep_copy.Data = packedTag.Tag;

                        tags.Add(packedTag);
                    }
                }
                if (restored && deep_copy.Data is PackedConnectionPoint)
                {
                    PackedConnectionPoint pkt_con_pnt = deep_copy.Data as PackedConnectionPoint;
                    // Looks for a shape converted earlier whose ConnectionPoint has the same tag,
                    // the same direction and the same template label. A second shape for the same
                    // point then shares that ConnectionPoint object instead of getting a new one.
                    ShapePage find_page = shapePages.Find(
                        a => (a.shape.Data is ConnectionPoint && pkt_con_pnt.Tag.Tag != null && (a.shape.Data as ConnectionPoint).Tag.Equals(pkt_con_pnt.Tag.Tag)
                        && (((a.shape.Data as ConnectionPoint).PointType == ConnectionPointType.Input && pkt_con_pnt.EntityKind == EntityKinds.Input) ||
                        ((a.shape.Data as ConnectionPoint).PointType == ConnectionPointType.Output && pkt_con_pnt.EntityKind == EntityKinds.Output)) &&
                        (a.shape.Data as ConnectionPoint).TemplProperty.Label.Equals(pkt_con_pnt.TemplProperty.Label)));

                    ConnectionPoint point = find_page != null ? find_page.shape.Data as ConnectionPoint : 
                        TransferConnectionPoint(deep_copy.Data as PackedConnectionPoint, dstDocum.Chain);

                    if (point == null)
                    {
                        restored = false;
                    }
                    else
                    {
                        deep_copy.Data = point;
                        // A jump source caption is rebuilt from the destination type label, the
                        // new tag ID and the property label, because the tag ID changes during
                        // transfer.
                        if(deep_copy is Drawio.Shapes.JumpSrcShape)
                        {
                            (deep_copy as Drawio.Shapes.JumpSrcShape).Caption = string.Format(Culture.Strings.SourceJmpFormat,
                                point.Tag.UnitType.Label, point.Tag.ID, point.TemplProperty.Label);
                        }
                    }
                }
                // A jump association never creates a point. It resolves only to an already
                // converted ConnectionPoint with the same tag and label, without checking
                // direction, and fails otherwise.
                if (restored && deep_copy.Data is PackedJmpAssociation)
                {
                    PackedConnectionPoint pkt_con_pnt = (deep_copy.Data as PackedJmpAssociation).ConnectionPoint;
                    ShapePage find_page = shapePages.Find(
                        a => a.shape.Data is ConnectionPoint && pkt_con_pnt.Tag.Tag != null && (a.shape.Data as ConnectionPoint).Tag.Equals(pkt_con_pnt.Tag.Tag) &&
                        (a.shape.Data as ConnectionPoint).TemplProperty.Label.Equals(pkt_con_pnt.TemplProperty.Label));
                    if (find_page == null)
                    {
                        restored = false;
                    }
                    else
                    {
                        ConnectionPoint point = find_page.shape.Data as ConnectionPoint;
                        deep_copy.Data = new JmpAssociation() { ConnectionPoint = point };
                    }
                }
                if (restored && deep_copy.Data is PackedAssociation)
                {
                    // Runs after the connection point branches, so the association's end tags were
                    // set by TransferTag only if their tag shapes came earlier in shapePages.
                    Association association = TransferAssociation(dstEditor, deep_copy.Data as PackedAssociation, dstDocum.Chain);

                    if (association == null)
                    {
                        restored = false;
                    }
                    else
                    {
                        deep_copy.Data = association;
                    }
                }

                // Same parent rule as in TranferBook: a shape whose parent was removed earlier is
                // dropped as well.
                if (restored && (deep_copy.Parent == null || shapePages.Find(a => a.shape.Equals(deep_copy.Parent)) != null))
                {
                    kept = true;
                }

                // delete the node of the tree that could not be restored
                if (kept)
                {
                    i++;
                }
                else
                {
                    srcEditor.DeleteShapeLinks(deep_copy, shapePages);
                    // RemoveAt(i) without incrementing brings the next entry into position i, so
                    // the loop visits every entry once.
                    shapePages.RemoveAt(i);
                }
            }

            // Tags are sorted with PackedTagOrderComrarer and numbered from 1 in that order; three
            // transferred tags get orders 1, 2 and 3.
            tags.Sort(new PackedTagOrderComrarer());
            for(int i = 0; i < tags.Count; i++)
            {
                tags[i].Tag.Order = (ushort)(i + 1);
            }
            
            // All connector shapes that survived are gathered once and passed to each jump
            // destination update.
            var conShapes = shapePages.FindAll(a => a.shape is Drawio.Shapes.ConnShape).Select(b => (b.shape as Drawio.Shapes.ConnShape)).ToList();

            foreach (ShapePage page in shapePages.FindAll(a => a.shape is Drawio.Shapes.JumpDstShape))
            {
                dstEditor.UpdateSignsDestJump(page.shape as Drawio.Shapes.JumpDstShape, conShapes);
            }

            // Shapes are placed only now, after filtering, on the destination page with the same
            // name as their source page.
            foreach (ShapePage page_convert in shapePages)
            {
                var page = dstDocum.Pages.Find(a => a.Name.Equals(page_convert.page.Name));
                if (page != null)
                {
                    page.Shapes.Add(page_convert.shape);
                }
            }

            // Called once, after every copied shape has been moved into destination pages.
            srcEditor.drawing.ClearFromClone();
        }

    /// <summary>
    /// Creates a new macro type in the destination template for a source macro type. Its constants,
    /// defaults, inputs and outputs come from the DatabaseService Build methods, not from the
    /// source type. The source UserType is kept only if no existing macro type uses it, and the
    /// label is made unique by appending "_". The name is copied even when it clashes, with a
    /// warning. Exceptions from the Build methods, such as DatabaseGenerationUsedMacroIDExeption,
    /// reach the caller.
    /// </summary>
    private TemplMacroTagType TransferMacroTagType(TemplMacroTagType srcMacroType, DataRepository dstDataRepository)
        {
            var dbService = new DatabaseService(dstDataRepository);

            TemplMacroTagType newMacroType = dbService.BuildMacroTemplate();

            // Defaults for the macro constants are gathered here and added to the template only
            // after the type is registered.
            ListDefaults listDefaults = new ListDefaults();

            List<TemplConstant> macroConstants = dbService.BuildMacroTemplateConstants(newMacroType);
            dbService.BuildMacroTemplateDefaults(listDefaults, macroConstants.Select(cnst => (cnst as CustomTemplProperty)).ToList());
            List<TemplInput> macroInputs = dbService.BuildMacroTemplateInputs(newMacroType);
            List<TemplOutput> macroOutputs = dbService.BuildMacroTemplateOutputs(newMacroType);

            newMacroType.TemplConstants.AddRange(macroConstants);
            newMacroType.TemplInputs.AddRange(macroInputs);
            newMacroType.TemplOutputs.AddRange(macroOutputs);

            // identifier of the macro type
           if(!dstDataRepository.Template.TemplTagTypes.Any(a => a.Num == (ushort)TagType.MacroTag && (a as TemplMacroTagType).UserType == srcMacroType.UserType))
            {
                newMacroType.UserType = srcMacroType.UserType;
            }
            else
            {
                logSrvc.Warning(this, string.Format(Culture.Strings.ReplaceMacroUserID, srcMacroType.UserType, newMacroType.UserType), null);
            }

            // label of the macro type
            string new_macro_label = srcMacroType.Label;
            // The check covers every tag type, not just macro types. For example, "Mix", with
            // "Mix" and "Mix_" already present, becomes "Mix__".
            while (dstDataRepository.Template.TemplTagTypes.Any(a => a.Label.Equals(new_macro_label)))
            {
                new_macro_label += "_";
            }
            if (!srcMacroType.Label.Equals(new_macro_label))
            {
                logSrvc.Warning(this, string.Format(Culture.Strings.ReplaceMacroLabel, srcMacroType.Label, new_macro_label), null);
            }
            newMacroType.Label = new_macro_label;

            // name of the macro type
            if (dstDataRepository.Template.TemplTagTypes.Any(a => a.Name.Equals(srcMacroType.Name)))
            {
                logSrvc.Warning(this, string.Format(Culture.Strings.ReplaceManualMacroName, srcMacroType.Label), null);
            }
            newMacroType.Name = srcMacroType.Name;

            // The type is registered only after its label has been settled, so the uniqueness loop
            // above never compares the type with itself.
            dbService.Data.Template.TemplTagTypes.Add(newMacroType);
            dbService.Data.Template.Defaults.AddRange(listDefaults);

            return newMacroType;
        }

        /// <summary>
        /// Renames UnitType.Label on every PackedTag shape in the source library stencils that
        /// carries srcLabelType. Later label-based lookups made from these shapes, such as in
        /// RepackedTag, then find the renamed destination macro type.
        /// </summary>
        private void ReplaceTypeLabelInLibrary(Document srcDocum, string srcLabelType, string dstLabelType)
        {
            foreach (Book book in srcDocum.Library.books)
            {
                foreach (Stencil stencil in book.stencils)
                {
                    foreach (Drawio.Shape shape in stencil.Page.Shapes)
                    {
                        if ((shape.Data is PackedTag) && (shape.Data as PackedTag).UnitType.Label.Equals(srcLabelType))
                        {
                            (shape.Data as PackedTag).UnitType.Label = dstLabelType;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Runs the full export. Macro template documents are done first in dependency order, then
        /// the library, then the main document. After that the user picks a file, an existing file
        /// is deleted, and dstDocum is saved as JSON. It returns the saved path, or an empty string
        /// on cancel or error. All conversion happens before the save dialog, so dstDocum is
        /// already filled even if the user cancels.
        /// </summary>
        public string ExportDocument()
        {
            if (srcDocum.MacroTemplDocuments != null)
            {
                // find all used macro templates, save in the order in which used external macro templates, 
                // to avoid a runtime error - the macro console template must be defined before using it
                List<TemplTagType> prepMacroTypes = new List<TemplTagType>();
                foreach (Document macroDoc in srcDocum.MacroTemplDocuments)
                {
                    AddMacroTypeToPrepList(macroDoc.Chain.MacroTagType, prepMacroTypes);
                }

                List<Document> prepAuxDocums = new List<Document>();
                // Each macro document is found by reference equality of its chain's MacroTagType
                // with the ordered type.
                foreach (var macroType in prepMacroTypes)
                {
                    prepAuxDocums.Add(srcDocum.MacroTemplDocuments.Find(a => a.Chain.MacroTagType == macroType));
                }

                // copy the macro template side by side with the transfer of the reference to packet templates 
                // (replacing IDs with a new free one in the case of a match)
                foreach (Document macroDoc in prepAuxDocums)
                {
                    TemplMacroTagType macroType = null;
                    TemplMacroTagType srcMacroType = macroDoc.Chain.MacroTagType as TemplMacroTagType;
                    try
                    {
                        // A used macro ID error stops the whole export with an empty result; macro
                        // types converted before it stay in dstDocum.
                        macroType = TransferMacroTagType(srcMacroType, dstDocum.Data);
                    }
                    catch (DatabaseGenerationUsedMacroIDExeption ex)
                    {
                        dialogSrvc.ShowMessage(ex.Message, ShowBoxButton.OK, ShowBoxImage.Error);
                        return string.Empty;
                    }
                    // When the label had to change, the source library is relabelled so that the
                    // library transfer further down can find the renamed type.
                    if (!srcMacroType.Label.Equals(macroType.Label))
                    {
                        ReplaceTypeLabelInLibrary(srcDocum, srcMacroType.Label, macroType.Label);
                    }

                    // An empty chain bound to the new type is registered in MacroGroups and
                    // wrapped in a new macro document before TransferDocument fills it.
                    LogicChain newChain = DatabaseService.CreateLogicChain();
                    newChain.MacroTagType = macroType;

                    Document macroDocum = dstDocum.NewMacroDocument(dstDocum.FullName, macroType, newChain);
                    macroDocum.LockPassword = macroDoc.LockPassword;
                    dstDocum.Data.MacroGroups.Add(newChain);
                    dstDocum.MacroTemplDocuments.Add(macroDocum);

                    macroDoc.RestoreOnLoad();

                    logSrvc.Info(this, string.Format(Culture.Strings.StartMacroTemplateConvertation, macroType.Label), null);
                    TransferDocument(macroDoc, macroDocum);
                    logSrvc.Info(this, string.Format(Culture.Strings.EndMacroTemplateConvertation, macroType.Label), null);
                }
            }

            logSrvc.Info(this, Culture.Strings.StartLibraryConvertation, null);
            // The library comes after the macro types, so the macro tag types used by stencils
            // already exist in the destination template when RepackedTag looks them up by label.
            TransferLibrary(srcDocum, dstDocum);
            logSrvc.Info(this, Culture.Strings.EndLibraryConvertation, null);

            logSrvc.Info(this, Culture.Strings.StartProjectConvertation, null);
            // The main document comes last, so its macro tags can find every converted macro type.
            TransferDocument(srcDocum, dstDocum);
            logSrvc.Info(this, Culture.Strings.EndProjectConvertation, null);

            string fileName = string.Empty;
            string res = dialogSrvc.SaveFile(fileName, string.Empty, string.Format(Culture.Strings.AppFilesTemplate, Module.DIADEM_FILE_EXTENSION), null, "");
            if (string.IsNullOrEmpty(res)) 
            {
                return string.Empty;
            }
            if (File.Exists(res))
            {
                // On platforms other than Windows the user is asked to confirm the overwrite, and
                // any answer but Yes cancels; on Windows no question is asked here. A failed
                // delete is shown and cancels the save.
                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows) &&
                    dialogSrvc.ShowMessage(string.Format(Culture.Strings.FileExistsQuestion, res), ShowBoxButton.YesNo, ShowBoxImage.Warning) != ShowMessageResult.Yes)
                {
                    return string.Empty;
                }
                try
                {
                    File.Delete(res);
                }
                catch (Exception ex1)
                {
                    dialogSrvc.ShowMessage(ex1.Message, ShowBoxButton.OK, ShowBoxImage.Error);
                    return string.Empty;
                }
            }
            // The storage format is chosen from the chosen path. UpdateVersion runs just before
            // Save, and a save error is shown and returns an empty string.
            using (var storage = JsonStorage.CreateNew(res, null, TypeStoragePresentation.GetStoragePresentation(res)))
            {
                try
                {
                    dstDocum.UpdateVersion();
                    storage.Save(dstDocum);
                }
                catch (Exception ex2)
                {
                    dialogSrvc.ShowMessage(ex2.Message, ShowBoxButton.OK, ShowBoxImage.Error);
                    return string.Empty;
                }

                logSrvc.Info(this, string.Format(Culture.Strings.ConvertedProjectSave, res), null);
            }

            return res;
        }

        /// <summary>
        /// Imports one source macro template document into dstDocum and returns false only when the
        /// user cancels the dialog. While a macro type with the same label exists, the user chooses
        /// New, Replace or Do not add. New appends "_" to the source type's label and checks again;
        /// for example, "Mix" becomes "Mix_", and the dialog shows again if "Mix_" also exists. Do
        /// not add returns true without importing anything.
        /// </summary>
        private async Task<bool> ImportMacroTemplDocument(Document srcMacroDoc)
        {
            TemplMacroTagType src_macro_type = srcMacroDoc.Chain.MacroTagType as TemplMacroTagType;
            bool replaceFlag = false;

            // if the macro type already exists, offer to update, replace with new or do not add
            while (dstDocum.Data.Template.TemplTagTypes.Any(
                    a => a.Num == (ushort)TagType.MacroTag && a.Label.Equals(src_macro_type.Label)))
            {
                ViewModels.MacroTemplateActionViewModel vmMacroTemplImport = new ViewModels.MacroTemplateActionViewModel();
                Views.MacroTypeActionDialog dlgMacroTemplImport = new Views.MacroTypeActionDialog();
                vmMacroTemplImport.OnCloseWindow += dlgMacroTemplImport.OnCloseWindow;
                
                vmMacroTemplImport.MacroTypeLabel = src_macro_type.Label;
                // New is preselected. Without a classic desktop lifetime no dialog is shown, so
                // the loop keeps appending "_" until the label is free.
                vmMacroTemplImport.CheckNew = true;
                dlgMacroTemplImport.DataContext = vmMacroTemplImport;

                if (Avalonia.Application.Current.ApplicationLifetime is 
                    Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
                {
                    if (!await dlgMacroTemplImport.ShowDialog<bool>(desktop.MainWindow))
                    {
                        return false;
                    }
                }

                if (vmMacroTemplImport.CheckNew)
                {
                    // This changes the label on the source macro type object itself, so later
                    // lookups by label in the source see the new name.
                    src_macro_type.Label += "_";
                }
                if (vmMacroTemplImport.CheckReplace)
                {
                    replaceFlag = true;
                    break;
                }
                if (vmMacroTemplImport.CheckNotAdd)
                {
                    return true;
                }
            }

            TemplMacroTagType dst_macro_type = null;
            LogicChain macro_chain = null;
            // Replace keeps the existing destination type and its chain object. The chain is
            // cleared and its macro documents are removed, and the new document below refills the
            // same chain.
            if (replaceFlag)
            {
                // replace the macro type

                dst_macro_type = dstDocum.Data.Template.TemplTagTypes.Find(
                    a => a is TemplMacroTagType && a.Label.Equals(src_macro_type.Label)) as TemplMacroTagType;
                macro_chain = dstDocum.Data.MacroGroups.Find(a => a.MacroTagType.Equals(dst_macro_type));
                DatabaseService.ClearLogicChain(macro_chain);
                dstDocum.MacroTemplDocuments.RemoveAll(a => a.Chain.Equals(macro_chain));

                OnMacroDocumentDel?.Invoke(this, new MacroDocumentEventArgs(dst_macro_type, null));
            }
            else
            {
                // new macro type

                try
                {
                    // The label can grow further here, because TransferMacroTagType checks all tag
                    // types while the loop above checked only macro types; in that case the
                    // library is relabelled as well.
                    dst_macro_type = TransferMacroTagType(src_macro_type, dstDocum.Data);
                }
                catch (DatabaseGenerationUsedMacroIDExeption ex)
                {
                    dialogSrvc.ShowMessage(ex.Message, ShowBoxButton.OK, ShowBoxImage.Error);
                    return false;
                }
                if (!src_macro_type.Label.Equals(dst_macro_type.Label))
                {
                    ReplaceTypeLabelInLibrary(srcDocum, src_macro_type.Label, dst_macro_type.Label);
                }
                macro_chain = DatabaseService.CreateLogicChain();
                macro_chain.MacroTagType = dst_macro_type;

                dstDocum.Data.MacroGroups.Add(macro_chain);
            }

            // Both branches end the same way: a new macro document over the type and chain, with
            // the source lock password, filled by TransferDocument.
            Document macroDocum = dstDocum.NewMacroDocument(dstDocum.FullName, dst_macro_type, macro_chain);
            macroDocum.LockPassword = srcMacroDoc.LockPassword;
            
            dstDocum.MacroTemplDocuments.Add(macroDocum);

            srcMacroDoc.RestoreOnLoad();

            logSrvc.Info(this, string.Format(Culture.Strings.StartMacroTemplateConvertation, dst_macro_type.Label), null);
            TransferDocument(srcMacroDoc, macroDocum);
            logSrvc.Info(this, string.Format(Culture.Strings.EndMacroTemplateConvertation, dst_macro_type.Label), null);

            return true;
        }
        /// <summary>
        /// Imports each source macro template document in list order and then the whole library.
        /// The first one the user cancels shows a warning and stops everything, so the library is
        /// not transferred.
        /// </summary>
        public async Task ImportLibrary()
        {
            if (srcDocum.MacroTemplDocuments != null)
            {
                foreach (Document srcMacroDoc in srcDocum.MacroTemplDocuments)
                {
                    if (!(await ImportMacroTemplDocument(srcMacroDoc)))
                    {
                        dialogSrvc.ShowMessage(Culture.Strings.MessageWarningLibImportCancel, ShowBoxButton.OK, ShowBoxImage.Warning);
                        return;
                    }
                }
            }

            TransferLibrary(srcDocum, dstDocum);
        }

        /// <summary>
        /// Returns the book list from an Editor built over the source document, which can be used
        /// to choose a book for ImportBook.
        /// </summary>
        public List<Book> GetBooksLibrary()
        {
            Editor srcEditor = new Editor(srcDocum, 1, dialogSrvc, logSrvc, null);
            return srcEditor.Document.Library.books;
        }

        /// <summary>
        /// Recursively visits the macro types nested in macroType's template chain before adding
        /// macroType itself, so every type is listed after the types it uses. For example, if A
        /// contains B and B contains C, the list becomes C, B, A. A type already in the list is not
        /// added again.
        /// </summary>
        private void AddMacroTypeToPrepList(TemplTagType macroType, List<TemplTagType> prepMacroTypes)
        {
            // read all macro console types from the macro template
            foreach (var tag in srcDocum.MacroTemplDocuments.Find(a => a.Chain.MacroTagType.Equals(macroType)).Chain.Tags)
            {
                if (tag.UnitType.Num == (ushort)TagType.MacroTag)
                {
                    AddMacroTypeToPrepList(tag.UnitType, prepMacroTypes);
                }
            }
            // if not added, add the current type
            if ((prepMacroTypes.Find(a => a.Equals(macroType)) == null))
            {
                prepMacroTypes.Add(macroType);
            }
        }
        /// <summary>
        /// Imports one book together with the macro types its shapes need. The macro tag types on
        /// the stencil shapes are collected with their nested types first, and each one's template
        /// document is imported. The book is transferred only after all of them succeed. If the
        /// user cancels an import, a warning is shown and the book is not transferred.
        /// </summary>
        public async Task<bool> ImportBook(Book book)
        {
            // add all macro console macro types to a list in the order in which the macro types are defined
            List<TemplTagType> prepMacroTypes = new List<TemplTagType>();
            foreach (Stencil stencil in book.stencils)
            {
                foreach (Drawio.Shape shape in stencil.Page.Shapes)
                {
                    if (shape.Data is PackedTag && (shape.Data as PackedTag).UnitType.Num == (ushort)TagType.MacroTag)
                    {
                        AddMacroTypeToPrepList((shape.Data as PackedTag).UnitType, prepMacroTypes);
                    }
                }
            }

            List<Document> prepMacroDocs = new List<Document>();
            foreach (var macroType in prepMacroTypes)
            {
                prepMacroDocs.Add(srcDocum.MacroTemplDocuments.Find(a => a.Chain.MacroTagType == macroType));
            }

            foreach (Document macroDoc in prepMacroDocs)
            {
                if(!await ImportMacroTemplDocument(macroDoc))
                {
                    dialogSrvc.ShowMessage(Culture.Strings.MessageWarningLibImportCancel, ShowBoxButton.OK, ShowBoxImage.Warning);
                    return true;
                }
            }

            // A fresh editor over the source document is used only for removing links of shapes
            // that TranferBook drops.
            Editor srcEditor = new Editor(srcDocum, 1, dialogSrvc, logSrvc, null);

            TranferBook(book, srcEditor, dstDocum);

            return true;
        }
    }
}

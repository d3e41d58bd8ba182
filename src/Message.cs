/*
 * Builds the text of a compiler message from a MessageId. A static table maps each id to a format
 * template. The constructor derives the severity from the id's thousand block, fills the template
 * with Params through String.Format, and puts the severity and id in front, plus the position and
 * source text when a PString is given. The finished text is stored once in Description and
 * returned by ToString.
 */
using System;
using System.Collections.Generic;

namespace Compilers
{
    /// <summary>
    /// Value type whose text is built in the constructor; a default instance has a null Description
    /// and severity 0.
    /// </summary>
    public struct Message
    {
        /// <summary>
        /// Derived in the constructor from the MessageId's thousand block.
        /// </summary>
        public MessageSeverity Severity;
        /// <summary>
        /// Complete display text: severity, id, optional position and source text, the filled
        /// template and a trailing period.
        /// </summary>
        public string Description;

        /// <summary>
        /// Shared by all messages and filled once by the static constructor; GetMessageDescription
        /// reads it for every message.
        /// </summary>
        public static Dictionary<MessageId, string> Errors;
        /// <summary>
        /// Runs once before the first use of Message, so the table is complete before any message
        /// is built.
        /// </summary>
        static Message()
        {
            Errors = new Dictionary<MessageId, string>();
            // Each key may be added only once. Dictionary.Add throws on a duplicate, and because
            // this runs in a static constructor the error surfaces as a
            // TypeInitializationException on the first use of Message.
            Errors.Add(MessageId.NoMacro, "A makró nincs definiálva");
            Errors.Add(MessageId.NotValidName, "Nem megfelelő karaktert tartalmaz az elnevezés");
            Errors.Add(MessageId.WrongParamList, "A paraméterlista hibát tartalmaz");
            Errors.Add(MessageId.NoMatchingIf, "Nincsen ehhez tartozó feltétel");
            Errors.Add(MessageId.MacroAlreadyDefined, "A makró már definiálva van");
            Errors.Add(MessageId.NoParamName, "Nincs megadva egy paraméter");
            Errors.Add(MessageId.ParamCount, "Nem megfelelő a paraméterek száma");
            Errors.Add(MessageId.NoEndif, "A feltétel nincs lezárva");
            Errors.Add(MessageId.UnknownType, "Ismeretlen típus");
            Errors.Add(MessageId.WrongDefinition, "Nem megfelelő a definíció");
            Errors.Add(MessageId.ZNumErr, "A zárójelnek nincs párja");
            Errors.Add(MessageId.CalcNoId, "A kifejezés hiányos");
            Errors.Add(MessageId.ConstNumErr, "A számot nem lehet felismerni");
            Errors.Add(MessageId.UnknownOp, "Ismeretlen operátor a kifejezésben");
            Errors.Add(MessageId.CantCall, "Ezt a változót nem lehet meghívni");
            Errors.Add(MessageId.MustConst, "Ennek az értéknek konstansnak kell lennie");
            // Templates with {0} and {1} need at least two Params. With fewer, String.Format
            // throws FormatException, and it ignores any extra Params.
            Errors.Add(MessageId.CannotConvert, "A(z) '{0}' típusú érték nem kovertálható '{1}' típusra");
            Errors.Add(MessageId.InvalidScopeIndent, "Nem megfelelő a sor elötti whitespace karakterek száma");
            Errors.Add(MessageId.UnknownId, "Ismeretlen megkülömböztető név");
            Errors.Add(MessageId.OpsInGblScope, "Parancsot csak függvényen belül lehet kiadni");
            Errors.Add(MessageId.NotExpected, "Nem várt kifejezés");
            Errors.Add(MessageId.TypeNotSpecified, "A típus nincs megadva");
            Errors.Add(MessageId.IdAlreadyDefined, "A megkülömböztető név már használva van");
            Errors.Add(MessageId.DeficientExpr, "Hiányos kifejezés");
            Errors.Add(MessageId.MustWhile, "Nincs lezárva a do-while ciklus");
            Errors.Add(MessageId.LoopWithoutDo, "A do-loop ciklusnak nincs kezdőtagja");
            Errors.Add(MessageId.StaticErr, "Csak típusok tagjai és osztályok lehetnek statikussak");
            Errors.Add(MessageId.CantOpApplied, "Ezt a műveletet nem lehet elvégezni '{0}' típusú értékkel");
            Errors.Add(MessageId.CallingNotFunc, "Csak fügvényeket lehet meghívni");
            Errors.Add(MessageId.MissingParam, "Hiányzik egy paraméter");
            // Single-placeholder templates like this one take their value from the first element
            // of Params.
            Errors.Add(MessageId.NotVariable, "A(z) '{0}' egy típus, de változóként van használva");
            Errors.Add(MessageId.MissingThen, "A feltétel után then-nek kell következnie, ha egysoros a feltétel");
            Errors.Add(MessageId.AsmNotRId, "Nem lehet művelet az asm-ben használt hivatkozások");
            Errors.Add(MessageId.NotAllPathReturn, "A fügvény nem minden útvonalon tér vissza értékkel");
            Errors.Add(MessageId.AssignRValue, "A cél nem lehet r érték");
            Errors.Add(MessageId.LitType, "A tört szám nem lehet '{0}' típusú");
            Errors.Add(MessageId.UnknownCommand, "Ismeretlen parancs");
            Errors.Add(MessageId.ImplicitlyCast, "Típuskényszerítés szükséges a kovertáláshoz ('{0}' -> '{1}')");
            Errors.Add(MessageId.ForToDownToUntil, "Nincs megadva a ciklusváltozó végértéke");
            Errors.Add(MessageId.NoForVar, "Nincs megadva a ciklusváltozó");
            Errors.Add(MessageId.MoreForVar, "Csak egy ciklusváltozó lehet");
            Errors.Add(MessageId.NoForInitValue, "A ciklusváltozónak nincs kezdőértéke");
            Errors.Add(MessageId.NeedThenElse, "Then-nek és else-nek is kell lennie feltételben");
            Errors.Add(MessageId.WrongSettings, "Hibás beállítások: '{0}'");
            Errors.Add(MessageId.EntryNotFound, "Nem található a kezdő függvény ('{0}')");
            Errors.Add(MessageId.EntryNotSpecified, "Nincs megadva a kezdő függvénny");
            Errors.Add(MessageId.ImpExpGlbScope, "Az import és export résznek globálisnak kell lennie");
            Errors.Add(MessageId.CannotConvertConst, "A(z) '{0}' nem kovertálható '{1}' típusra");
            Errors.Add(MessageId.UnassignedVar, "A változó nem minden esetben kap értéket");
            Errors.Add(MessageId.AddressOfRValue, "R értéknek nem lehet lekérni a címét");
            Errors.Add(MessageId.MustBeGlobal, "A(z) {0} csak globális lehet");
            Errors.Add(MessageId.Untyped, "Nem lehet eldönteni az érték típusát");
            Errors.Add(MessageId.CannotDeclVar, "Nem lehet itt deklarálni a változót");
            Errors.Add(MessageId.CantOpApplied2, "Ezt a műveletet nem lehet elvégezni '{0}' és '{1}' típusú értékek között");
            // The three Preproc ids have templates without placeholders, so the Params passed with
            // them never appear in the text.
            Errors.Add(MessageId.PreprocError, "");
            Errors.Add(MessageId.UnknownType2, "Ismeretlen típus({0})");
            Errors.Add(MessageId.SameEnumValue, "Megegyezik az érték a(z) '{0}'-al");
            Errors.Add(MessageId.DefFuncParamVal, "A függvény paramétereknek nem lehet kezdőértékük");
            Errors.Add(MessageId.UnBreakCountinueable, "A break/continue csak akkor használható, ha egy ciklusban van");
            Errors.Add(MessageId.CaseWithoutSwitch, "A case/default csak switch után szerepelhet");
            Errors.Add(MessageId.CaseSystaxErr, "A case/default után a ':'-nak kell jeleznie a kifejezés végét");
            Errors.Add(MessageId.SwitchNoCaseDef, "A switch után case-nek vagy default-nak kell lennie");
            Errors.Add(MessageId.SwitchAlreadyHasDef, "A switch csak egy default cimkát tartalmazhat");
            Errors.Add(MessageId.EnumValOverflow, "Nincs több kiosztható érték");
            Errors.Add(MessageId.LabelAlreadyDefined, "Egy címke megegyező névvel már van deklarálva");
            Errors.Add(MessageId.UnknownLabel, "Ismeretlen címke");
            Errors.Add(MessageId.ConstOutOfRange, "Ebbe a típusba nem lehet ezt a számot tárolni");
            Errors.Add(MessageId.ReadOnly, "Ezt a változót csak olvasni lehet");
            Errors.Add(MessageId.CallConvErr, "Csak a függvényeknek lehet ilyen tulajdonságuk");
            Errors.Add(MessageId.Unnamed, "Nincs megadva a neve");
            Errors.Add(MessageId.CannotInherit, "A típus örökölhető");
            Errors.Add(MessageId.TypeCannotBeSpecified, "Típus után nem lehet változót deklarálni");
            Errors.Add(MessageId.NoConstructor, "Ennek a típusnak nincs publikus konstruktora");
            Errors.Add(MessageId.CantDeclare, "Nem lehet a típus nevével azonos tagot deklarálni");
            Errors.Add(MessageId.Static, "A struktúra tagja statikus");
            Errors.Add(MessageId.NonStatic, "A struktúra tagja nem statikus");
            Errors.Add(MessageId.ExternNonMSCoff, "Extern blokk csak MS Coff típusú assembly-be lehet");
            Errors.Add(MessageId.ModParamsNotAllowed, "A paraméterek nincsenek engedélyezve");
            Errors.Add(MessageId.FuncCannotHaveInnerScope, "A extern és import-hoz tartózó függvényeknek nem lehet tartalmuk");
            Errors.Add(MessageId.CannotGetSize, "Nem lehet ennek az identifiernek lekérdezni a méretét");
            Errors.Add(MessageId.MacroWithoutValue, "Ennek a makrónak nincs értéke");
            Errors.Add(MessageId.VarFuncRetType, "Nem lehet ilyen típusú a függvény visszatérési értéke");
            Errors.Add(MessageId.NonStaticInStaticClass, "Nem lehet definiálva egy statikus osztályban nem statikus tag");
            Errors.Add(MessageId.SealedErr, "Csak típusok tagjai és osztályok lehetnek véglegesek");
            Errors.Add(MessageId.StaticSealed, "Statikus osztályok nem lehetnek véglegesek");
            Errors.Add(MessageId.CannotInheritStatic, "Statikus osztályok nem örökölhetők");
            Errors.Add(MessageId.CannotInheritSealed, "Végleges osztályok nem örökölhetők");
            Errors.Add(MessageId.NoParamLessConstructor, "Az örökölt osztálynak nincs paraméter nélküli konstruktora");
            Errors.Add(MessageId.HasntGotMembers, "Ennek a típusnak({0}) nem lehetnek tagjai");
            Errors.Add(MessageId.CycleInStructs, "Nem lehet ilyen típus, mert végtelen ciklust hoz létre");
            Errors.Add(MessageId.MustBeUnnamed, "Ha az első változó el van nevezve, akkor a többinek is kell adni nevet");
            Errors.Add(MessageId.UnassignedVar2, "A változó({0}) nem minden esetben kap értéket");
            Errors.Add(MessageId.CannotBeThisType, "A változók nem lehetnek ilyen típusúak");
            Errors.Add(MessageId.MustBeNamed, "Ezt a változót el kell nevezni");
            Errors.Add(MessageId.MustHaveInitVal, "Ennek a változónak kell kezdőértéket adni");
            Errors.Add(MessageId.EmptyScope, "Nincs hozzá tartozó kód megadva");
            Errors.Add(MessageId.CoreCountWarning, "A fordítás egy szálon fut");
            Errors.Add(MessageId.AssignSameVar, "Értékadás ugyanarra a változóra");
            Errors.Add(MessageId.VarAssignWoUsing, "A váltózó előző értéke nincs használva");
            Errors.Add(MessageId.UnreacheableCode, "Semmilyen útvonalon nem jut el ide a program");
            Errors.Add(MessageId.UnusedId, "A megkülönböztető név nincs használva");
            Errors.Add(MessageId.CastToSameType, "A típuskényszerítés megegyező típusra");
            Errors.Add(MessageId.CmpSameVariable, "Azonos változók közötti összehasonlítás");
            Errors.Add(MessageId.PreprocWarning, "");
            Errors.Add(MessageId.PreprocInfo, "");
        }

        /// <summary>
        /// Looks up the template for Message and substitutes Params. NoMessage is rejected with a
        /// generic exception before the lookup.
        /// </summary>
        public static string GetMessageDescription(MessageId Message, params string[] Params)
        {
            if (Message == MessageId.NoMessage)
                throw new Exception("ERROR");
            
            // The indexer throws KeyNotFoundException for an id that has no entry in the table.
            string Descr = Errors[Message];
            // A template containing {0} throws FormatException when no Params are given, so
            // callers using placeholder ids must pass values.
            return String.Format(Descr, Params);
        }

        /// <summary>
        /// Extra supplies the source position and text added to the message; Params fill the
        /// template's placeholders.
        /// </summary>
        public Message(MessageId msg, PString Extra, params string[] Params)
        {
            // Integer division picks the id's thousand block. 1005 gives 1 - 1 = 0 and 2010 gives
            // 1. An id below 1000 gives -1, which the cast accepts even when no MessageSeverity
            // member has that value.
            Severity = (MessageSeverity)((int)msg / 1000 - 1);
            // Computed before the prefix is added, so a lookup or format error here means no
            // message is created.
            Description = GetMessageDescription(msg, Params);

            // Severity.ToString gives the enum member name, or the number when no member matches.
            // A severity S with id 1005 yields "S 1005".
            string Top = Severity.ToString() + ' ' + ((int)msg).ToString();

            if (Extra != null)
            {
                // The position as line, character and length, for example 12,4,3.
                string Spec = Extra.Line + "," + Extra.Char + "," + Extra.Length;
                // Produces "S 1005(12,4,3): template text: source text", where the source text is
                // Extra.String.
                Description = Top + '(' + Spec + "): " + Description + ": " + Extra.String;
            }
            else
            {
                // Without a position the form is "S 1005: template text".
                Description = Top + ": " + Description;
            }
            // Both forms get a single trailing period appended.
            Description += '.';
        }

        /// <summary>
        /// Returns the text fixed at construction; nothing is recomputed.
        /// </summary>
        public override string ToString()
        {
            return Description;
        }

        /// <summary>
        /// Writes the same text that ToString returns, followed by a line break.
        /// </summary>
        public void WriteToConsole()
        {
            Console.WriteLine(ToString());
        }
    }
}

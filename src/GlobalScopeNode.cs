using System;
using System.Collections.Generic;

namespace Compilers
{
    public class GlobalScopeNode : ProcessableScope
    {
        CompilerState _State;
        PreprocessorState _PreState;

        public List<ExternScopeNode> ExternScopes;
        public List<ImportScopeNode> ImportScopes;
        public List<Type> BasicTypes = new List<Type>();
        public List<NumberType> NumTypes = new List<NumberType>();
        public Type AutoType, BoolType, VoidType, CStrType;

        public GlobalScopeNode(PreprocessorState PreState, CompilerState State, PString[] Lines) : base(null, Lines)
        {
            _State = State;
            _PreState = PreState;
        }

        public override CompilerState State { get { return _State; } }
        public override PreprocessorState PreState { get { return _PreState; } }

        public override Variable CreateVariable(PString Name, Type Type, ModifierList Mods = null)
        {
            throw new NotImplementedException();
        }

        public GlobalVariable CreateExprConst(ConstData Data, Type Type)
        {
            throw new NotImplementedException();
        }

        public bool Process()
        {
            throw new NotImplementedException();
        }

        public Function GetEntry()
        {
            throw new NotImplementedException();
        }

        public string GetExternCode()
        {
            throw new NotImplementedException();
        }

        public string GetImportCode()
        {
            throw new NotImplementedException();
        }
    }
}

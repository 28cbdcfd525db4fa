// Stand-in for ACT's common interfaces (Melmedex.ACT.Interfaces.Common): source files, expressions and results.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using IronPython.Runtime;
using IronPython.Runtime.Operations;

namespace Melmedex.ACT.Interfaces.Common
{
    public interface ISourceFile
    {
        string FilePath { get; }
    }

    public class PythonExpression : INotifyPropertyChanged
    {
        private PythonResult _result;

        public PythonExpression(string name)
        {
            Name = name;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; }

        public PythonResult Result
        {
            get { return _result; }
            set
            {
                _result = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("result"));
            }
        }
    }

    public class PythonResult
    {
        public PythonResult(object value)
        {
            Value = value;
            FormattedValue = value == null ? "" : PythonOps.Repr(DefaultContext.Default, value);
        }

        // A script that returns nothing hands its null in as dynamic, which binds here: no value, no error.
        public PythonResult(Exception error)
        {
            Error = error;
            FormattedValue = error?.Message ?? "";
        }

        public string Output { get; set; }

        public string FormattedValue { get; set; }

        public Exception Error { get; set; }

        public object Value { get; set; }

        public List<PythonExpression> Properties { get; set; }
    }
}

/*
 * Holds one formula as source text and computes its value lazily. The first read of Value parses
 * the source with the parser chosen at construction. It then evaluates the result against the
 * module and caches both the parsed expression and the value until the source changes or Reset
 * runs. Source changes go through the host's Modify, whose callback stores the text, drops the
 * parsed expression and clears the cache. An exception raised while parsing or evaluating becomes
 * the stored value instead of escaping.
 */
using System;

namespace Evretix.Core
{
    public class Cell
    {
        private readonly IHost host;
        private readonly IModule module;
        private readonly Func<string, IExpression> parse;
        private string source;
        private IExpression expression;

        private Status status;
        private object value;

        /// <summary>
        /// A cell counts as true whenever it has source text, even an empty string; OverridableCell
        /// relies on this to choose Custom over Master.
        /// </summary>
        public static implicit operator bool(Cell x)
        {
            return x.Source != null;
        }

        public Cell(IHost host, IModule module, string? source, bool template = false)
        {
            this.host = host;
            this.module = module;

            parse = template ? Parser.ParseTemplate : Parser.Parse;

            this.source = source;
        }

        public virtual string? Source
        {
            get
            {
                return source;
            }
            set
            {
                ModifySource(x => source = x, source, value);
            }
        }

        /// <summary>
        /// Changes a source that Source reads.
        /// </summary>
        protected void ModifySource(Action<string?> set, string? old, string? @new)
        {
            // Equal text does nothing, so no host modification happens and the cached value
            // survives.
            if (@new != old)
                host.Modify(x =>
                {
                    set(x);
                    expression = null;
                    Reset();
                }, old, @new);
        }

        public void Reset()
        {
            status = Status.Initial;
            value = null;
        }

        public object? Value
        {
            get
            {
                if (status != Status.Evaluated)
                {
                    if (Source == null)
                        value = null;
                    else
                    {
                        // Reading a cell that is already being evaluated, as a formula referring
                        // to itself does, throws here; the exception travels up through the
                        // expressions to the outer read of this same cell, whose catch stores it
                        // as the value.
                        if (status == Status.Evaluating)
                            throw new Exception("循環参照");

                        status = Status.Evaluating;

                        try
                        {
                            expression = expression ?? parse(Source);
                            value = expression?.Evaluate(module, null);
                        }
                        catch (Exception e)
                        {
                            value = e;
                        }
                    }

                    status = Status.Evaluated;
                }

                return value;
            }
        }

        public interface IHost
        {
            void Modify<T>(Action<T> set, T old, T @new);
        }

        private enum Status
        {
            Initial,
            Evaluating,
            Evaluated
        }
    }
}

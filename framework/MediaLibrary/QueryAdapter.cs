/*
 * Each class compiles its query expression once in the constructor and reuses the resulting
 * delegate on every Invoke, so the expression tree is not compiled again per call. The two classes
 * differ only in how many arguments the query takes besides the context.
 */
using System;
using System.Linq.Expressions;

namespace Ellemex.Framework.MediaLibrary
{
    /// <summary>
    /// A query compiled once and invoked on a store.
    /// </summary>
    public class QueryAdapter0<TContext, TResult>
    {
        private readonly Func<TContext, TResult> compiled;

        public QueryAdapter0(Expression<Func<TContext, TResult>> query)
        {
            compiled = query.Compile();
        }

        public TResult Invoke(TContext context)
        {
            return compiled(context);
        }
    }

    public class QueryAdapter2<TContext, TArg1, TArg2, TResult>
    {
        private readonly Func<TContext, TArg1, TArg2, TResult> compiled;

        public QueryAdapter2(Expression<Func<TContext, TArg1, TArg2, TResult>> query)
        {
            compiled = query.Compile();
        }

        public TResult Invoke(TContext context, TArg1 arg1, TArg2 arg2)
        {
            return compiled(context, arg1, arg2);
        }
    }
}

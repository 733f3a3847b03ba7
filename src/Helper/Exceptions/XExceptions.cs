using System;
using BelteVik.Helper.Common;

namespace BelteVik.Helper.Exceptions
{
    /// <summary>
    /// Instrument error with a numeric code. Abort actions are stored in Exception.Data under
    /// typeof(AbortActions), so they travel with the exception when it is rethrown or wrapped by
    /// code that keeps Data.
    /// </summary>
    public class XException : Exception
    {
        public int WorkFlowErrorNo { get; set; }

        public override string Message
        {
            get
            {
                // With Descript "Instrument encountered error", code 5 and text "x" this gives
                // "Instrument encountered error. Error code : 5. x".
                return string.Format("{0}. Error code : {1}. {2}", Descript, ErrorNo, base.Message);
            }
        }

        protected virtual string Descript
        {
            get;
        } = "Instrument encountered error";

        /// <summary>
        /// Subclasses override this with their own default code. A code passed to a constructor
        /// replaces it, because the constructor body runs after the property initialisers.
        /// </summary>
        public virtual int ErrorNo { get; protected set; } = 0;

        public XException():base()
        {
        }

        public XException(int error)
        {
            this.ErrorNo = error;
        }

        public XException(string message) : base(message)
        {
        }

        public XException(string message, int error) : base(message)
        {
            this.ErrorNo = error;
        }

        public XException(string message, Exception inner) : base(message, inner)
        {
        }

        public XException(string message, Exception inner, int error) : base(message, inner)
        {
            this.ErrorNo = error;
        }

        /// <summary>
        /// Message is built by Str.Format. A single string argument resolves to the string-only
        /// constructor, not to this one.
        /// </summary>
        public XException(string fmtMsg, params object[] args)
            : base(Str.Format(fmtMsg, args))
        {
        }

        public XException(AbortActions abortActions, string fmtMsg, params object[] args)
            : base(Str.Format(fmtMsg, args))
        {
            AddAbortActions(abortActions);
        }

        public XException(AbortActions abortActions, string message, Exception innerException)
            : base(message, innerException)
        {
            AddAbortActions(abortActions);
        }

        #region Exception Actions

        public AbortActions AbortActions
        {
            get
            {
                AbortActions exAct = AbortActions.None;
                if (this.Data.Contains(typeof(AbortActions)))
                    exAct = (AbortActions)this.Data[typeof(AbortActions)];
                return exAct;
            }
        }

        public void AddAbortActions(AbortActions abortActions)
        {
            object abortActionKey = typeof(AbortActions);

            // Flags are OR-ed, so repeated calls add actions and never clear any.
            if (this.Data.Contains(abortActionKey))
                this.Data[abortActionKey] = (AbortActions)this.Data[abortActionKey] | abortActions;
            else
                this.Data.Add(abortActionKey, abortActions);
        }

        public bool Has(AbortActions abortAction)
        {
            // True if any bit of abortAction is set, not all of them. None (0) always gives false.
            return (this.AbortActions & abortAction) != 0;
        }

        /// <summary>
        /// An empty argument list gives false.
        /// </summary>
        public bool HasAny(params AbortActions[] anyOfAbortActions)
        {
            bool result = false;
            AbortActions dataAbortActions = this.AbortActions;
            foreach (AbortActions abortAction in anyOfAbortActions)
                result |= ((dataAbortActions & abortAction) != 0);
            return result;
        }

        /// <summary>
        /// Each argument only needs one of its bits set. An empty list gives true, and None in the
        /// list makes the result false.
        /// </summary>
        public bool HasAll(params AbortActions[] allOfAbortActions)
        {
            bool result = true;
            AbortActions dataAbortActions = this.AbortActions;
            foreach (AbortActions abortAction in allOfAbortActions)
                result &= ((dataAbortActions & abortAction) != 0);
            return result;
        }

        /// <summary>
        /// True once AddAbortActions has run, even when only None was added.
        /// </summary>
        public bool HasAbortActions
        {
            get
            {
                return this.Data.Contains(typeof(AbortActions));
            }
        }
        #endregion
    }

    /// <summary>
    /// Exception for CRC errors
    /// </summary>
    public class CrcException : XException
    {
        #region Private Propert
        protected override string Descript
        {
            get;
        } = "Instrument encountered workflow error";
        /// <summary>
        /// InstruError Error code
        /// </summary>
        public override int ErrorNo { get; protected set; } = 11000000;
        #endregion

        /// <summary>
        /// Initializes a new instance of the CrcException class.
        /// </summary>
        public CrcException() : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the CrcException class with a specified error message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public CrcException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Exception for workflow errors
    /// </summary>
    public class WorkflowException : XException
    {
        #region Private Propert
        protected override string Descript
        {
            get;
        } = "Instrument encountered workflow error";
        /// <summary>
        /// InstruError Error code
        /// </summary>
        public override int ErrorNo { get; protected set; } = (int)XExceptionCodeEnum.WELDEZO_WORKFLOW;
        #endregion

        /// <summary>
        /// Initializes a new instance of the WorkflowException class.
        /// </summary>
        public WorkflowException() : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the WorkflowException class with a specified error message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public WorkflowException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the WorkflowException class with a specified error code.
        /// </summary>
        /// <param name="error">The error code.</param>
        public WorkflowException(int error) : base(error)
        {
        }

        /// <summary>
        /// Initializes a new instance of the WorkflowException class with a specified error message and a reference to the inner exception 
        /// that is the cause of this exception.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="inner">The exception that is the cause of the current exception. If the innerException 
        /// parameter is not a null reference, the current exception is raised in a catch block that handles the inner exception.</param>
        public WorkflowException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Initializes a new instance of the WorkflowException class with a specified error message and error code.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public WorkflowException(string message, int error) : base(message, error)
        {
        }

        /// <summary>
        /// Initializes a new instance of the WorkflowException class with a specified error message, error code, and a reference to the inner exception 
        /// that is the cause of this exception.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="inner">The exception that is the cause of the current exception. If the innerException 
        /// parameter is not a null reference, the current exception is raised in a catch block that handles the inner exception.</param>
        public WorkflowException(string message, Exception inner, int error) : base(message, inner, error)
        {
        }
    }

    /// <summary>
    /// Implements an extended exception throw
    /// </summary>
    public class ScriptRunException : WorkflowException
    {
        #region Private Propert
        protected override string Descript
        {
            get;
        } = "Instrument encountered script run error";
        /// <summary>
        /// InstruError Error code
        /// </summary>
        public override int ErrorNo { get; protected set; } = (int)XExceptionCodeEnum.BWK_SCRIPT;
        #endregion

        /// <summary>
        /// Initializes a new instance of the ScriptRunException class.
        /// </summary>
        public ScriptRunException() : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the ScriptRunException class with a specified error code.
        /// </summary>
        /// <param name="error">The error code.</param>
        public ScriptRunException(int error) : base(error)
        {
        }

        /// <summary>
        /// Initializes a new instance of the ScriptRunException class with a specified error message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public ScriptRunException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the ScriptRunException class with a specified error message and error code.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public ScriptRunException(string message, int error) : base(message, error)
        {
        }

        /// <summary>
        /// Initializes a new instance of the ScriptRunException class with a specified error message and a reference to the inner exception 
        /// that is the cause of this exception.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="inner">The exception that is the cause of the current exception. If the innerException 
        /// parameter is not a null reference, the current exception is raised in a catch block that handles the inner exception.</param>
        public ScriptRunException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Initializes a new instance of the ScriptRunException class with a specified error message, error code, and a reference to the inner exception 
        /// that is the cause of this exception.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="inner">The exception that is the cause of the current exception. If the innerException 
        /// parameter is not a null reference, the current exception is raised in a catch block that handles the inner exception.</param>
        public ScriptRunException(string message, Exception inner, int error) : base(message, inner, error)
        {
        }
    }
}

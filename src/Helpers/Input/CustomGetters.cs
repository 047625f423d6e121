/*
 * Wraps RhinoCommon getters in prompt loops that handle option picks. Each single-value helper
 * sets up a getter and lets the caller add options through a callback. It then prompts again while
 * the user picks options, and returns the command result with the value, or with 0 or null on
 * cancel or an unexpected result. The option-only helpers accept Enter as completion and keep
 * prompting after each pick. GetCustomOptions works with the ICustomOption classes at the bottom:
 * each registers itself on a GetOption, remembers the index Rhino assigns, and is later matched by
 * that index to run a button action or raise a value event.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlvoZo.Helpers.Input
{
    /// <summary>
    /// Rhino.Inputの高頻度ヘルパー拡張クラス
    /// </summary>
    public static class CustomGetters
    {
        /// <summary>
        /// 数値入力 - Tuple戻り値対応
        /// </summary>
        public static Tuple<Rhino.Commands.Result, double> GetCustomNumber(
            RhinoDoc doc,
            string prompt,
            double defaultValue,
            double minValue,
            double maxValue,
            Action<GetNumber> addOptions = null)
        {
            var getNumber = new GetNumber();
            getNumber.SetCommandPrompt(prompt);
            getNumber.SetDefaultNumber(defaultValue);
            // Passing false for the strict flag lets the limits themselves be entered, so with min
            // 0 and max 10 both 0 and 10 are accepted.
            getNumber.SetLowerLimit(minValue, false);
            getNumber.SetUpperLimit(maxValue, false);

            // Runs after the prompt and limits are set, so the callback can add options such as
            // toggles. Rhino updates those in place while the loop below keeps asking.
            addOptions?.Invoke(getNumber);

            GetResult result;
            do
            {
                result = getNumber.Get();

                // A cancelled prompt gives a non-Success command result, which is returned with 0.
                // The number is meaningful only when the first item is Success.
                if (getNumber.CommandResult() != Rhino.Commands.Result.Success)
                {
                    RhinoApp.WriteLine($"Command failed: {getNumber.CommandResult().ToString()}");
                    return Tuple.Create(getNumber.CommandResult(), 0.0);
                }
            }
            while (result == GetResult.Option);

            // Leaving the loop means a result other than Option. Only Number carries a value;
            // anything else is logged and reported as Failure.
            if (result == GetResult.Number)
            {
                return Tuple.Create(Rhino.Commands.Result.Success, getNumber.Number());
            }

            RhinoApp.WriteLine($"Unexpected result: {result.ToString()}");
            return Tuple.Create(Rhino.Commands.Result.Failure, 0.0);
        }

        /// <summary>
        /// 整数入力 - Tuple戻り値対応
        /// </summary>
        public static Tuple<Rhino.Commands.Result, int> GetCustomInteger(
            RhinoDoc doc,
            string prompt,
            int defaultValue,
            int minValue,
            int maxValue,
            Action<GetInteger> addOptions = null)
        {
            // Same loop as GetCustomNumber, with integer limits and a 0 fallback.
            var getInteger = new GetInteger();
            getInteger.SetCommandPrompt(prompt);
            getInteger.SetDefaultInteger(defaultValue);
            getInteger.SetLowerLimit(minValue, false);
            getInteger.SetUpperLimit(maxValue, false);

            addOptions?.Invoke(getInteger);

            GetResult result;
            do
            {
                result = getInteger.Get();

                if (getInteger.CommandResult() != Rhino.Commands.Result.Success)
                {
                    RhinoApp.WriteLine($"Command failed: {getInteger.CommandResult().ToString()}");
                    return Tuple.Create(getInteger.CommandResult(), 0);
                }
            }
            while (result == GetResult.Option);

            if (result == GetResult.Number)
            {
                return Tuple.Create(Rhino.Commands.Result.Success, getInteger.Number());
            }

            RhinoApp.WriteLine($"Unexpected result: {result.ToString()}");
            return Tuple.Create(Rhino.Commands.Result.Failure, 0);
        }

        /// <summary>
        /// 文字列入力 - Tuple戻り値対応
        /// </summary>
        public static Tuple<Rhino.Commands.Result, string> GetCustomString(
            RhinoDoc doc,
            string prompt,
            string defaultValue,
            Action<GetString> addOptions = null)
        {
            // Same loop shape. Only GetResult.String yields a value, and every failure path
            // returns a null string.
            var getString = new GetString();
            getString.SetCommandPrompt(prompt);
            getString.SetDefaultString(defaultValue);

            addOptions?.Invoke(getString);

            GetResult result;
            do
            {
                result = getString.Get();

                if (getString.CommandResult() != Rhino.Commands.Result.Success)
                {
                    RhinoApp.WriteLine($"Command failed: {getString.CommandResult().ToString()}");
                    return Tuple.Create(getString.CommandResult(), (string)null);
                }
            }
            while (result == GetResult.Option);

            if (result == GetResult.String)
            {
                return Tuple.Create(Rhino.Commands.Result.Success, getString.StringResult());
            }

            RhinoApp.WriteLine($"Unexpected result: {result.ToString()}");
            return Tuple.Create(Rhino.Commands.Result.Failure, (string)null);
        }

        /// <summary>
        /// 単一オブジェクト選択 - Tuple戻り値対応
        /// </summary>
        public static Tuple<Rhino.Commands.Result, ObjRef> GetCustomObject(
            RhinoDoc doc,
            string prompt,
            ObjectType filter,
            Action<GetObject> addOptions = null)
        {
            var getObject = new GetObject();
            getObject.SetCommandPrompt(prompt);
            // GeometryFilter restricts which objects can be picked; the callback may still change
            // it or other getter settings.
            getObject.GeometryFilter = filter;

            addOptions?.Invoke(getObject);

            GetResult result;
            do
            {
                result = getObject.Get();

                if (getObject.CommandResult() != Rhino.Commands.Result.Success)
                {
                    RhinoApp.WriteLine($"Command failed: {getObject.CommandResult().ToString()}");
                    return Tuple.Create(getObject.CommandResult(), (ObjRef)null);
                }
            }
            while (result == GetResult.Option);

            if (result == GetResult.Object)
            {
                // Object(0) is the first selected object, and the only one for a single Get.
                return Tuple.Create(Rhino.Commands.Result.Success, getObject.Object(0));
            }

            RhinoApp.WriteLine($"Unexpected result: {result.ToString()}");
            return Tuple.Create(Rhino.Commands.Result.Failure, (ObjRef)null);
        }

        /// <summary>
        /// 複数オブジェクト選択 - Tuple戻り値対応
        /// </summary>
        public static Tuple<Rhino.Commands.Result, ObjRef[]> GetCustomObjectMultiple(
            RhinoDoc doc,
            string prompt,
            ObjectType filter,
            int minCount,
            int maxCount,
            Action<GetObject> addOptions = null)
        {
            var getObject = new GetObject();
            getObject.SetCommandPrompt(prompt);
            getObject.GeometryFilter = filter;

            addOptions?.Invoke(getObject);

            GetResult result;
            do
            {
                // minCount and maxCount go straight to GetMultiple. An option pick returns Option,
                // and GetMultiple is called again.
                result = getObject.GetMultiple(minCount, maxCount);

                if (getObject.CommandResult() != Rhino.Commands.Result.Success)
                {
                    RhinoApp.WriteLine($"Command failed: {getObject.CommandResult().ToString()}");
                    return Tuple.Create(getObject.CommandResult(), (ObjRef[])null);
                }
            }
            while (result == GetResult.Option);

            if (result == GetResult.Object)
            {
                // Objects() returns all selected references in one array.
                return Tuple.Create(Rhino.Commands.Result.Success, getObject.Objects());
            }

            RhinoApp.WriteLine($"Unexpected result: {result.ToString()}");
            return Tuple.Create(Rhino.Commands.Result.Failure, (ObjRef[])null);
        }

        /// <summary>
        /// GetOption の共通メソッド
        /// </summary>
        public static Rhino.Commands.Result GetCustomOption(
            string prompt,
            Action<GetOption> addOptions = null
            )
        {
            var getOption = new GetOption();
            getOption.SetCommandPrompt(prompt);
            // With AcceptNothing, pressing Enter yields GetResult.Nothing, which is how the user
            // finishes. The callback's options are changed in place on each pick.
            getOption.AcceptNothing(true);

            addOptions?.Invoke(getOption);

            GetResult result;
            while (true)
            {
                result = getOption.Get();

                if (getOption.CommandResult() != Rhino.Commands.Result.Success)
                    return getOption.CommandResult();

                // Nothing ends the prompt with Success, an option pick prompts again, and any
                // other result is logged and returns the getter's command result.
                if (result == GetResult.Nothing)
                    break;
                else if (result == GetResult.Option)
                    continue;
                else
                {
                    RhinoApp.WriteLine($"Unexpected result: {result.ToString()}");
                    return getOption.CommandResult();
                }
            }

            return Rhino.Commands.Result.Success;
        }

        /// <summary>
        /// ボタン付きGetOption
        /// </summary>
        /// <param name="prompt">プロンプトメッセージ</param>
        /// <param name="buttons">ボタンのラベルとそれに対応するアクションのリスト</param>
        public static Rhino.Commands.Result GetCustomOptionWithButtons(
            string prompt,
            List<KeyValuePair<string, Func<Rhino.Commands.Result>>> buttons)
        {
            var getOption = new GetOption();
            getOption.SetCommandPrompt(prompt);
            getOption.AcceptNothing(true);

            // Buttons are added in list order. The loop below maps a pick back by OptionIndex() ==
            // i + 1, so it relies on these being the only options, numbered from 1 in that order.
            // With buttons A and B, picking B gives index 2, which matches i = 1.
            for (int i = 0; i < buttons.Count; i++)
            {
                getOption.AddOption(buttons[i].Key);
            }

            bool keepAsking = true;
            while (keepAsking)
            {
                GetResult result = getOption.Get();

                if (getOption.CommandResult() != Rhino.Commands.Result.Success)
                {
                    keepAsking = false;
                    return getOption.CommandResult();
                }

                if (result == GetResult.Nothing)
                {
                    keepAsking = false;
                    break;
                }
                else if (result == GetResult.Option)
                {
                    for (int i = 0; i < buttons.Count; i++)
                    {
                        if (getOption.OptionIndex() == i + 1)
                        {
                            // A button that returns anything but Success ends the prompt with that
                            // result. Success prompts again, so several buttons can be pressed in
                            // one session.
                            var actionResult = buttons[i].Value();
                            if (actionResult != Rhino.Commands.Result.Success)
                            {
                                return actionResult;
                            }
                        }
                    }
                    continue;
                }
                else
                {
                    RhinoApp.WriteLine($"Unexpected result: {result.ToString()}");
                    return getOption.CommandResult();
                }
            }

            return Rhino.Commands.Result.Success;
        }

        /// <summary>
        /// ボタンあるやつもないやつもまぜこぜの GetOption
        /// </summary>
        /// <param name="options">ボタンか、値入力か</param>
        public static Rhino.Commands.Result GetCustomOptions(
            string prompt,
            List<ICustomOption> options)
        {
            // Each option registers itself and stores the index Rhino returns. The options must be
            // added to this GetOption before the loop matches OptionIndex() against GetIndex().
            GetOption go = new GetOption();
            go.SetCommandPrompt(prompt);
            go.AcceptNothing(true);

            // オプション追加
            foreach (var opt in options)
                opt.AddToHost(go);

            // 入力ループ
            bool keepAsking = true;
            while (keepAsking)
            {
                GetResult result = go.Get();

                if (go.CommandResult() != Rhino.Commands.Result.Success)
                {
                    keepAsking = false;
                    return go.CommandResult();
                }

                if (result == GetResult.Nothing)
                {
                    keepAsking = false;
                    break; // OK
                }
                else if (result == GetResult.Option)
                {
                    // A pick with no matching entry leaves selected null; no branch runs and the
                    // loop prompts again. For a double or integer option, Rhino has already
                    // written the new value through the ref registration, so the handler receives
                    // it.
                    var selected = options.FirstOrDefault(x => x.GetIndex() == go.OptionIndex());
                    if (selected is CustomButton btn)
                    {
                        // A non-Success result from a button ends the prompt at once, as in
                        // GetCustomOptionWithButtons.
                        var clickResult = btn.OnClick();
                        if (clickResult != Rhino.Commands.Result.Success)
                            return clickResult;
                    }
                    else if (selected is CustomDoubleOption dblOpt)
                        dblOpt.OnValueChanged(dblOpt.GetCurrentValue());
                    else if (selected is CustomIntegerOption intOpt)
                        intOpt.OnValueChanged(intOpt.GetCurrentValue());
                }
                else
                {
                    RhinoApp.WriteLine($"Unexpected result: {result.ToString()}");
                    return go.CommandResult();
                }
            }

            return Rhino.Commands.Result.Success;
        }
    }

    #region CustomOption
    /// <summary>
    /// Rhinoの GetOption に登録する Double型オプション
    /// </summary>
    public class CustomDoubleOption:ICustomOption
    {
        /// <summary>
        /// Kept as a field because AddOptionDouble takes it by ref and Rhino writes the user's
        /// entry into it. GetCurrentValue reads that value back.
        /// </summary>
        private OptionDouble optionDouble;
        /// <summary>
        /// Stays -1 until AddToHost stores the index Rhino assigns. Adding the same instance to
        /// another GetOption overwrites it.
        /// </summary>
        private int index = -1;
        private readonly string label;

        /// <summary>
        /// Raised only through OnValueChanged, which GetCustomOptions calls after the user edits
        /// this option.
        /// </summary>
        public event Action<double> ValueChanged;

        /// <summary>
        /// Bounded form: min and max go to OptionDouble, which limits what the user can enter; the
        /// other constructor sets no bounds. The parameters come as label, min, max, default, while
        /// OptionDouble takes the default first.
        /// </summary>
        public CustomDoubleOption(string label, double minValue, double maxValue, double defaultValue)
        {
            this.optionDouble = new OptionDouble(defaultValue, minValue, maxValue);
            this.label = label;
        }

        public CustomDoubleOption(string label, double defaultValue)
        {
            this.optionDouble = new OptionDouble(defaultValue);
            this.label = label;
        }

        public void AddToHost(GetOption go)
        {
            index = go.AddOptionDouble(label, ref optionDouble);
        }

        public double GetCurrentValue()
        {
            return optionDouble.CurrentValue;
        }

        public int GetIndex() => index;

        public void OnValueChanged(double newValue)
        {
            ValueChanged?.Invoke(newValue);
        }
    }

    /// <summary>
    /// Rhinoの GetOption に登録する 整数型オプション
    /// </summary>
    public class CustomIntegerOption:ICustomOption
    {
        /// <summary>
        /// Same role as optionDouble in CustomDoubleOption, for whole numbers registered with
        /// AddOptionInteger.
        /// </summary>
        private OptionInteger optionInteger;
        private int index = -1;
        private readonly string label;

        /// <summary>
        /// Fired with the value Rhino stored, through OnValueChanged called from GetCustomOptions.
        /// </summary>
        public event Action<int> ValueChanged;

        /// <summary>
        /// Parameter order is label, min, max, then default, while OptionInteger receives the
        /// default first.
        /// </summary>
        public CustomIntegerOption(string label, int minValue, int maxValue, int defaultValue)
        {
            this.optionInteger = new OptionInteger(defaultValue, minValue, maxValue);
            this.label = label;
        }

        public CustomIntegerOption(string label, int defaultValue)
        {
            this.optionInteger = new OptionInteger(defaultValue);
            this.label = label;
        }

        public void AddToHost(GetOption go)
        {
            index = go.AddOptionInteger(label, ref optionInteger);
        }

        public int GetCurrentValue()
        {
            return optionInteger.CurrentValue;
        }

        public int GetIndex() => index;

        public void OnValueChanged(int newValue)
        {
            ValueChanged?.Invoke(newValue);
        }
    }

    /// <summary>
    /// Rhinoの GetOption に登録する ボタン
    /// </summary>
    public class CustomButton : ICustomOption
    {
        private int index = -1;
        private readonly string label;
        /// <summary>
        /// Invoked on each pick of this button. Its Result decides whether the prompt continues
        /// (Success) or ends.
        /// </summary>
        private readonly Func<Rhino.Commands.Result> action;

        public CustomButton(string label, Func<Rhino.Commands.Result> action)
        {
            this.label = label;
            this.action = action;
        }

        public void AddToHost(GetOption go)
        {
            // AddOption returns the index Rhino assigns, which GetCustomOptions compares with
            // OptionIndex() to find this button.
            index = go.AddOption(label);
        }

        public Rhino.Commands.Result OnClick()
        {
            return action();
        }

        public int GetIndex() => index;
    }
    #endregion
}

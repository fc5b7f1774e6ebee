/*
 * Turns raw input into commands. MapInputData compares incoming input data against each entry of
 * the shared map table and runs the command type of every matching entry. For each match it
 * creates a new command with the input data and that entry's parameter.
 */
using System;
using System.Linq;
using System.Windows;

using DraneRia.Layout.ToolManagment.Tools;

namespace DraneRia.Layout.ToolManagment
{
    internal class InputState
    {
        public IInputInformation InputInformation;
        public bool Moved;

        public InputState(IInputInformation inputInformation, bool moved )
        {
            InputInformation = inputInformation;
            Moved = moved;
        }
    }

    public class InputCommandManager : IInputCommandManager
    {
        #region Implementation of IInputCommandManager

        /// <summary>
        /// Zero, one or several entries may match, and each match runs in table order. The stored
        /// entry's CompareTo is called with the incoming data as its argument, which matters
        /// because that comparison is not symmetric. The cast requires the incoming data to be an
        /// InputInformation, or it throws.
        /// </summary>
        public void MapInputData(IInputInformation inputInformation)
        {
            var combinations = InputDataMapTable.Instance.Combinations
                .Where(combination => combination.InputInformation.CompareTo(inputInformation) == 0);

            foreach (InputCombination combination in combinations)
            {
                ExecuteCommand(combination.CommandType, new RelayCommandParam() { InputInformation = (InputInformation)inputInformation, Param = combination.Parametr });
            }
        }

        /// <summary>
        /// Activator needs a public parameterless constructor, and the cast needs a RelayCommand
        /// subtype; otherwise an exception is thrown.
        /// </summary>
        public void ExecuteCommand(Type commandType, RelayCommandParam relayCommadParam)
        {
            RelayCommand command = (RelayCommand)Activator.CreateInstance(commandType);
            command.Execute(relayCommadParam);
        }

        #endregion
    }

    /// <summary>
    /// The input that triggered a command, plus the optional string parameter from the map entry.
    /// </summary>
    public class RelayCommandParam
    {
        public InputInformation InputInformation;

        public string Param;
    }
}

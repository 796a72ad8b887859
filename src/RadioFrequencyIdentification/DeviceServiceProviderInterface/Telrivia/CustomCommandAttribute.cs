/*
 * Marks a code element with a command name and a description for a custom command, held in a
 * nested CommandProperty that the attribute exposes through Command. The attribute can be placed
 * on any kind of target. Each constructor builds a new CommandProperty, and the description is
 * empty when none is given.
 */
using System;

namespace Microsoft.RadioFrequencyIdentification.DeviceServiceProviderInterface.Telrivia
{
   [AttributeUsage(AttributeTargets.All)]
   public class CustomCommandAttribute : Attribute
   {
      /// <summary>
      /// Both attribute constructors replace this instance, so Command never returns this default.
      /// </summary>
      private CommandProperty method = new CommandProperty();

      public class CommandProperty
      {
         private string name = "";
         private string description = "";


         public CommandProperty()
         {
            name = "Method name";
            description = "";
         }
         public CommandProperty(string name)
         {
            this.name = name;
            this.description = "";            
         }
         public CommandProperty(string name, string description)
         {
            this.name = name;
            this.description = description;            
         }

         public string Name
         {
            get { return name; }
            set { name = value; }
         }
         public string Description
         {
            get { return description; }
            set { description = value; }
         }
      }

      public CustomCommandAttribute(string methodName)
      {
         this.method = new CommandProperty(methodName, "");         
      }

      public CustomCommandAttribute(string methodName, string description)
      {
         this.method = new CommandProperty(methodName, description);         
      }

      public CommandProperty Command
      {
         get { return this.method; }
      }
   }



}

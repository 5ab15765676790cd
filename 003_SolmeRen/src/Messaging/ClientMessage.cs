/*
 * Holds a message's text, metadata and the actions offered with it.
 */
using System;
using System.Collections.Generic;
using SOLROTIA.Messaging;

namespace SolmeRen.Messaging
{
  public class ClientMessage : IMessage
  {
    private IEnumerable<IMessageAction> actions;

    private string key;
    public ClientMessage(IEnumerable<IMessageAction> actions)
    {
      this.actions = actions;
    }
    public IEnumerable<IMessageAction> Actions
    {
      get { return actions; }
    }

    public string Key
    {
      get { return key;  }
      // Setting Key copies it onto every action, so each action reports completion and removes the
      // message under the same key; the setter enumerates actions, so actions must be non-null
      // before Key is set.
      set
      {
        this.key = value;
        foreach (var action in actions)
          action.MessageKey = value;
      }
    }

    public long Id
    {
      get;
      set;
    }

    public MessageType Type
    {
      get;
      set;
    }

    public MessagePriority Priority
    {
      get;
      set;
    }

    public string MessageText
    {
      get;
      set;
    }

    public DateTime CreatedDate
    {
      get;
      set;
    }
  }
}

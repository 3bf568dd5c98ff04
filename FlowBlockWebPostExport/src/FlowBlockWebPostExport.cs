/*
 * A flow-block plugin that takes tag reads from its single input port and sends each one as an
 * HTTP POST. FWebPostExport unpacks a bundled resource archive unless Inited is set, and creates
 * WebPostExport blocks. Init reads the templates and retry settings under rootlock, then starts a
 * background thread that drains an AsyncPipe, and InPortsFill connects the input port to that
 * pipe. For each tag, the thread renders the address, header and body text, then calls SendPost
 * until it succeeds or RetryCnt attempts are used up. Disabling or deleting the block aborts the
 * thread.
 */
using System; 
using System.IO; 
using System.IO.Ports; 
using System.Collections.Generic; 
using System.Threading; 
using System.Net; 
using BRIVONEX; 
using BRIVONEX.Settings;
using BRIVONEX.AsyncData;
using ExportPluginsTypes;

namespace FlowBlockWebPostExport
{
  public class FWebPostExport : AFlowBlockPluginFabric
  {
    public static bool Inited = false;
    public FWebPostExport()
    {
      if(Inited)
       return;
      UncompressResources(typeof(FWebPostExport).Assembly.GetManifestResourceStream("FlowBlockWebPostExport.Res.static.zip"));
    }
    
    public override IFlowBlock CreateBlock(int BlockId)
    {
      return new WebPostExport(BlockId);
    }
    
    public override string PluginName()
    {
      return "WebPostExport";
    }
  }
  
  
  public class WebPostExport : AFlowBlock
  {
    private int BlockIndex;
    private ISettingsHolder settings;
    private Func<string,bool> lic;
    private TagTextRenderer renderAddr;
    private TagTextRenderer renderHead;
    private TagTextRenderer renderBody;
    private int Timeout;
    private int RetryCnt;
    private Thread sender = null;
    private AsyncPipe<TagReadInfo> data = new AsyncPipe<TagReadInfo>();

    public WebPostExport(int BlockId)
    {
      BlockIndex = BlockId;
    }

    public override void Init(ISettingsHolder settings,Func<string,bool> licCheck,IFlowBlockController controller)
    {
      lic = licCheck;
      // When the license check fails, Init returns before it builds templates or starts a sender
      // thread, so tags pushed in are never posted.
      if(!lic("WebPostExport")) return;
      // Stops any earlier sender thread first, so that calling Init again does not leave two
      // threads reading the same pipe.
      DestroyThread();
      lock(rootlock)
      {
       renderHead = new TagTextRenderer(settings.Get<string>("TemplateHead","Unconfigured log!"));
       renderAddr = new TagTextRenderer(settings.Get<string>("Template","Unconfigured log!"));
       renderBody = new TagTextRenderer(settings.Get<string>("TemplateBody","Unconfigured log!"));
       Timeout = settings.Get<int>("Timeout",3000);
       RetryCnt = settings.Get<int>("RetryCnt",3);
      }
      sender = new Thread(MessagesSendPost);
      sender.IsBackground = true;
      sender.Start();
      settings.Update();
      this.settings = settings;
    }

    public override int BlockId()
    {
      return BlockIndex;
    }

    private void DestroyThread()
    {
      lock(rootlock)
      {
        if(sender != null)
        {
         data.TryPopAll();
         sender.Abort();
         sender = null;
        }
      }
    }

    public override Dictionary<string,string> ExecProc(string cmdName,Dictionary<string,string> p)
    {
       throw new NotSupportedException();
    }

    public override string Caption()
    {
      return settings.Get<string>("Name","Unknown");
    }

    public override int InCount()
    {
      return 1;
    }

    public override int OutCount()
    {
      return 0;
    }

    public override void InPortsFill()
    {
     base.InPortsFill();
     // Tags arriving on input port 0 go into the pipe that MessagesSendPost enumerates on the
     // sender thread.
     InPorts[0] = data.PushArray;
    }

    public override void OnOtherDelete(IFlowBlock block)
    {
    }

    public override void OnOtherDisable(IFlowBlock block)
    {
    }

    public override void OnDisable()
    {
     DestroyThread();
    }

    public override void OnDelete()
    {
      DestroyThread();
    }

    public override void OnAllBlocksInited()
    {
    }

    private bool SendPost(string addr,string Heads,string Body,TagReadInfo tag)
    {
      HttpWebRequest httpWebRequest = null;
      HttpWebResponse httpWebResponse = null;
      try
      {
       httpWebRequest = (HttpWebRequest)WebRequest.Create(addr);
       // The rendered header text holds one header per line, in "Name: value" form.
       if(Heads != "")
       {
         // Blank lines, such as a trailing newline, hold no header.
         string[] Head =  Heads.Replace("\r","").Split(new[]{'\n'},StringSplitOptions.RemoveEmptyEntries);
         foreach(string h in Head)
         {
          // HttpWebRequest does not accept Content-Type through Headers.Add, so it is set through
          // the ContentType property instead. Only the prefix is removed, so "Content-Type:
          // text/plain" gives " text/plain".
          if(h.StartsWith("Content-Type:"))
            httpWebRequest.ContentType = h.Replace("Content-Type:","");
          else
           httpWebRequest.Headers.Add(h);
         }
       }
       // The timeout is in milliseconds, and its default is 3000.
       httpWebRequest.Timeout =  Timeout;
       httpWebRequest.Method = "POST";
	   // With an empty body, no request stream is opened, and the POST is sent without content.
	   if(Body.Length > 0)
	   {
       using(StreamWriter sw =  new StreamWriter(httpWebRequest.GetRequestStream()))
       {
        sw.Write(Body);
        sw.Flush();
        sw.Close();
       }
	   }
       httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
       // Only 200 counts as success. Any other status that reaches this point returns false, which
       // makes the caller try again.
       if (httpWebResponse.StatusCode == HttpStatusCode.OK)
       {
         if(httpWebResponse.ContentLength > 0)
         {
          string res = "";
          using(StreamReader sr = new StreamReader(httpWebResponse.GetResponseStream()))
          {
           res+= "\r\n"+sr.ReadToEnd();
          }
         }
         tag.reader.OnLog("WebPost Send OK");
         return true;
       }
       else
       {
	     // The log entry holds the address, the status name and any response body.
	     string str ="\r\n"+addr+"\r\n"+httpWebResponse.StatusCode.ToString();
         if(httpWebResponse.ContentLength > 0)
         {
          using(StreamReader sr = new StreamReader(httpWebResponse.GetResponseStream()))
          {
           str +="\r\n"+ sr.ReadToEnd();
          }
         }
         tag.reader.OnLog(str);
         return false;
       }
      }
      catch(Exception e)
      {
       // An error status comes with its response in the exception; the finally closes that one
       // too, which frees its connection.
       if(e is WebException) httpWebResponse = ((WebException)e).Response as HttpWebResponse;
       // Errors such as timeouts and failed connections are logged with the address, and then
       // false is returned so the caller retries.
       tag.reader.OnLog(addr+"\r\n"+e.Message);
       return false;
      }
      finally
      {
       try
       {
        // Errors while closing are ignored so that they cannot replace the result already
        // returned.
        if(httpWebResponse != null) httpWebResponse.Close();
       }
       catch{}
      }
    }
    private void MessagesSendPost()
    {
      foreach(TagReadInfo tag in data)
      {
       // A null tag ends the loop, and the sender thread ends with it.
       if(tag == null) return;
       string addr = renderAddr.Process(tag);
       string Heads = renderHead.Process(tag);
       string Body = renderBody.Process(tag);
       int t = 0;
       while(t < RetryCnt && !SendPost(addr,Heads,Body,tag)) t++;
      }
    }
  }
}

using System;
using System.Xml;

namespace WEBUpdate
{
    /// <summary> 类告诉我们XML文件的路径信息 </summary>
    class XmlFiles : XmlDocument
    {

        // Data Fields
        private String _xmlFileName;//xml文件路径


        public String XmlFileName  // 返回文件路径
        {
            get { return _xmlFileName; }
            set { _xmlFileName = value; }
            
        }


        public XmlFiles(String xmlFile)
        {
            XmlFileName = xmlFile;//该类中xml文件路径

            // With no resolver, external DTDs and entities are not fetched while loading.
            XmlResolver = null;
            Load(xmlFile);//载入xml文件
        }

        /// <summary> 找到XML文档特定节点 </summary>
        /// <param name="xPath">XPath字符串表达式</param>

        public XmlNode FindNode(String xPath)
        {
            return SelectSingleNode(xPath);
        }

        /// <summary> 根据节点名称找到节点的值 </summary>
        /// <param name="xPath">节点名称</param>

        public String GetNodeValue(String xPath)
        {
            // Throws NullReferenceException when no node matches the path.
            return SelectSingleNode(xPath).InnerText;
       }

        /// <summary> 返回特定节点的下属集合 </summary>



        public XmlNodeList GetNodeList(String xPath)
        {
            // Returns every child node, including comments and text nodes.
            return SelectSingleNode(xPath).ChildNodes;
        }
    }
}

document.body.append("comic 模块已加载。 ");

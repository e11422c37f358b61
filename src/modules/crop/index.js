document.body.append("crop 模块已加载。 ");
